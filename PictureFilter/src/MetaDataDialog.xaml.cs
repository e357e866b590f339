/*
 * Displays the given metadata name-value pairs in a list. The enumerable is bound directly,
 * without being copied.
 */
using System.Collections.Generic;
using System.Windows;
using PictureFilterPresenter;

namespace PictureFilter
{
  /// <summary>
  /// Interaction logic for MetaDataDialog.xaml
  /// </summary>
  public partial class MetaDataDialog : Window
  {
    public MetaDataDialog(IEnumerable<MetaDataPair> metaData)
    {
      InitializeComponent();
      MetaData.ItemsSource = metaData;
    }
  }
}
