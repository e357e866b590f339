/*
 * Lets the user pick files from a checklist and run a caller-supplied action on them, with a
 * preview pane beside the list. When the window loads, it previews the first entry marked as
 * selected. After that, each item the user clicks in the list replaces the preview. The button
 * passes the whole list, including entries that are not marked, to the action function and then
 * closes the window. The preview box size is captured once on load and is swapped for rotated
 * photos.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Images;

namespace PictureFilter
{
  /// <summary>
  /// Pairs a file name with a check state. The name is fixed at construction, while IsSelected can
  /// be changed afterwards.
  /// </summary>
  public class SelectAndFileName
  {
    #region Variables
    private bool m_IsSelected;
    private readonly string m_Filename;
    #endregion Variables

    #region Properties
    public SelectAndFileName(bool selected, string filename)
    {
      m_Filename = filename;
      m_IsSelected = selected;
    }
    public bool IsSelected
    {
      get { return m_IsSelected; }
      set { m_IsSelected = value; }
    }
    public String Filename
    {
      get { return m_Filename; }
    }
    #endregion Properties
  }

  /// <summary>
  /// Interaction logic for ActionDialog.xaml
  /// </summary>
  public partial class ActionDialog : Window
  {
    /// <summary>
    /// Runs on the full list when the action button is pressed. The value it returns is not read
    /// here.
    /// </summary>
    private readonly Func<IList<SelectAndFileName>, int> m_Action;
    private readonly IList<SelectAndFileName> m_FileList;
    /// <summary>
    /// The preview box size before any rotation, truncated to whole pixels. For example, a
    /// 300.6-pixel column gives 300. It stays 0 until the Loaded handler runs.
    /// </summary>
    int m_ImageWidth, m_ImageHeight;

    public ActionDialog(IList<SelectAndFileName> fileList, String title, String action, Func<IList<SelectAndFileName>, int> actionFunction)
    {
      InitializeComponent();
      FileList.ItemsSource = fileList;
      m_FileList = fileList;
      ActionButton.Content = action;
      Title = title;
      m_Action = actionFunction;

      // The size is read here because ActualWidth and ActualHeight are only set once layout has
      // run. The loop stops at the first selected file, so if nothing is selected the preview
      // stays empty.
      Loaded += (sender, e) =>
               {
                 ImageControl.Width = FirstColumn.ActualWidth;
                 ImageControl.Height = FirstRow.ActualHeight;
                 m_ImageWidth = (int)ImageControl.Width;
                 m_ImageHeight = (int)ImageControl.Height;
                 foreach (SelectAndFileName file in fileList)
                 {
                   if (file.IsSelected)
                   {
                     var picture = new Picture(file.Filename);
                     var pictureGui = new PictureGUI(picture, (int)ImageControl.Width, (int)ImageControl.Height);
                     ImageControl.Source = pictureGui.BitmapSource;
                     CorrectWidthHeight(pictureGui);
                     Utility.CorrectForOrientation(ImageControl, pictureGui, false);
                     break;
                   }
                 }
               };
    }

    /// <summary>
    /// Swaps the stored width and height for orientation values 5 and above, which in EXIF are the
    /// cases turned by 90 degrees. It always starts from the stored size, so repeated calls never
    /// swap an already swapped box back and forth.
    /// </summary>
    private void CorrectWidthHeight(PictureGUI pictureGui)
    {
      if (pictureGui.Picture.Orientation >= 5)
      {
        ImageControl.Width = m_ImageHeight;
        ImageControl.Height = m_ImageWidth;
      }
      else
      {
        ImageControl.Width = m_ImageWidth;
        ImageControl.Height = m_ImageHeight;
      }
    }

    private void ActionButtonClick(object sender, RoutedEventArgs e)
    {
      m_Action.Invoke(m_FileList);
      Close();
    }

    private void FileListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // A cleared selection gives null, and then the current preview is kept.
      var selected = FileList.SelectedItem as SelectAndFileName;
      if (selected == null)
      {
        return;
      }
      var picture = new Picture(selected.Filename);
      // The unrotated box size, as on load: the control may still hold a rotated photo's swapped size.
      var pictureGui = new PictureGUI(picture, m_ImageWidth, m_ImageHeight);
      CorrectWidthHeight(pictureGui);
        ImageControl.Source = pictureGui.BitmapSource;
      Utility.CorrectForOrientation(ImageControl, pictureGui,false);
    }
  }
}
