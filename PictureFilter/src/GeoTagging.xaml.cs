/*
 * Matches pictures to GPS track points by time and writes the interpolated positions back. Loaded
 * GPX files are merged into one time-sorted list of points. Searching uses each photo's shot time
 * plus a user offset to pick a consecutive pair of points and interpolate between them. Apply
 * saves every picture through the presenter on a background thread. Clear resets the positions in
 * memory only.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Utilities;
using PictureFilterPresenter;

namespace PictureFilter
{
  /// <summary>
  /// Interaction logic for GeoTagging.xaml
  /// </summary>
  public partial class GeoTagging : Window
  {
    /// <summary>
    /// Replaced by the caller's collection in the constructor, so edits here change the caller's
    /// PictureGUI objects.
    /// </summary>
    private ObservableCollection<PictureGUI> m_Pictures = new ObservableCollection<PictureGUI>();
    /// <summary>
    /// Holds points from every loaded file, sorted by time after each load. The search depends on
    /// that order.
    /// </summary>
    private ObservableCollection<GPXClass.trkpt> m_Trkpts = new ObservableCollection<GPXClass.trkpt>();
    /// <summary>
    /// Added to each shot time before matching. It is zero or negative, as set by
    /// TimeOffsetTextChanged.
    /// </summary>
    private TimeSpan m_TimeOffset=new TimeSpan(0,0,0);
    private PictureFilterPresenter.PictureFilterPresenter m_PictureFilterPresenter;

    public ObservableCollection<GPXClass.trkpt> Trkpts
    {
      get 
      {
        return m_Trkpts;
      }
    }

    public GeoTagging(ObservableCollection<PictureGUI> pictures, PictureFilterPresenter.PictureFilterPresenter pictureFilterPresenter)
    {
      InitializeComponent();
      m_PictureFilterPresenter = pictureFilterPresenter;
      m_Pictures = pictures;
      ImageGeoTagList.ItemsSource = m_Pictures;
      GeoPositionList.ItemsSource = m_Trkpts;
      TimeOffset.Text = "0:0:0:0";
    }

    /// <summary>
    /// For each picture, only the first bracketing pair is used. Pictures whose time falls outside
    /// every pair keep their old coordinates and are not counted.
    /// </summary>
    private void SearchGeoTagkButtonClick(object sender, RoutedEventArgs e)
    {
      var count = 0;
      foreach (var picture in m_Pictures)
      {
        var adjustedTime = picture.Picture.PictureShotDateTime.Add(m_TimeOffset);
        // Starts at 1 because each step compares a point with the one before it. With fewer than
        // two points nothing matches.
        for (int k=1;k<Trkpts.Count;k++)
        {
          if (Trkpts[k].Time > Trkpts[k - 1].Time && adjustedTime <= Trkpts[k].Time && adjustedTime >= Trkpts[k - 1].Time)
          {
            // Each coordinate is treated as a line over seconds since DateTime.MinValue. For
            // example, with points at t=0s lat 10 and t=10s lat 20 and a photo at t=5s, a=1, b=10
            // and the result is 15. Two points that share a time are passed over, so the division
            // is never by zero.
            var a = (Trkpts[k].Lat - Trkpts[k - 1].Lat)/(Trkpts[k].Time - Trkpts[k - 1].Time).TotalSeconds;
            var b = Trkpts[k].Lat - (Trkpts[k].Time - DateTime.MinValue).TotalSeconds * a;

            var c = (Trkpts[k].Lon - Trkpts[k - 1].Lon) / (Trkpts[k].Time - Trkpts[k - 1].Time).TotalSeconds;
            var d = Trkpts[k].Lon - (Trkpts[k].Time - DateTime.MinValue).TotalSeconds * c;
            picture.Latitude = (float)(a * (adjustedTime - DateTime.MinValue).TotalSeconds + b);
            picture.Longitude = (float)(c * (adjustedTime - DateTime.MinValue).TotalSeconds + d);
            picture.Picture.PictureGPSDateTime = adjustedTime;
            count++;
            break;
          }
        }
      }
      // Clearing and resetting ItemsSource makes the list rebuild its rows, so the new coordinates
      // show.
      ImageGeoTagList.ItemsSource = null;
      ImageGeoTagList.ItemsSource = m_Pictures;
      // When nothing matched, no message is shown.
      if (count > 0)
      {
        MessageBox.Show(count + " pictures are found with matching date-time and GPS coordinate!", "Geotag found!", MessageBoxButton.OK,MessageBoxImage.Asterisk);
      }
    }

    /// <summary>
    /// Appends to the loaded track list rather than replacing it. GeoTrackFileName gathers the file
    /// names separated by ';'.
    /// </summary>
    private void AddGeoTrackButtonClick(object sender, RoutedEventArgs e)
    {
        using (var openFileDlg = new System.Windows.Forms.OpenFileDialog())
        {
          openFileDlg.CheckPathExists = true;
          openFileDlg.Filter = "GPS eXchange|*.gpx";
          if (openFileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
          {
            using (var sr = new System.IO.StreamReader(openFileDlg.FileName))
            {
              GeoTrackFileName.Text += System.IO.Path.GetFileName(openFileDlg.FileName)+";";
              var gpx = new GPXClass(sr.ReadToEnd());
              foreach (var track in gpx.Tracks)
              {
                foreach (var segment in track.Segments)
                {
                  foreach (var trackpoint in segment.TrackPoints)
                  {
                    Trkpts.Add(trackpoint);
                  }
                }
              }
            }
            // ObservableCollection has no sort, so the points are copied, sorted by time, and
            // added back. This keeps points from several files merged in time order.
            var trkpts = new List<GPXClass.trkpt>(Trkpts);
            trkpts.Sort((p1, p2) =>
                        {
                          return p1.Time.CompareTo(p2.Time);
                        });
            Trkpts.Clear();
            foreach (var point in trkpts)
            {
              Trkpts.Add(point);
            }
          }
        }
    }

    /// <summary>
    /// Empties the points and the file-name text. Picture coordinates that were already found are
    /// kept.
    /// </summary>
    private void ClearGeoTrackButtonClick(object sender, RoutedEventArgs e)
    {
      Trkpts.Clear();
      GeoTrackFileName.Text = "";
    }

    private void ApplyGeoTagButtonClick(object sender, RoutedEventArgs e)
    {
      if (MessageBox.Show("Do you want to store the geo-tag search results onto the pictures?", "Store geo-tag search results?", MessageBoxButton.YesNo,MessageBoxImage.Question) == MessageBoxResult.Yes)
      {
        Progress.Maximum = m_Pictures.Count;
        Progress.Minimum = 0;
        Progress.Value = 0;
        // Saving runs on a background thread. Progress and list updates are marshalled back
        // through the Dispatcher because only the UI thread may touch the controls. The dialog is
        // disabled and the list copied until the save ends, so nothing changes what it saves.
        var pictures = new List<PictureGUI>(m_Pictures);
        // Disabling the window also blocks another Apply while the worker is still running.
        IsEnabled = false;
        var worker = new System.Threading.Thread(() =>
        {
          foreach (var picture in pictures)
          {
            // This runs on the worker thread for every picture in the copy, not just the ones that
            // matched.
            picture.ApplyGPSChanges();
            m_PictureFilterPresenter.UpdatePicture(picture.Picture);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(() =>
                                                                                                                               {
                                                                                                                                 Progress.Value += 1;
                                                                                                                               }));
          }
          // Queued after every progress update, so the window is enabled again only once all saves
          // have been posted.
          Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                              ImageGeoTagList.ItemsSource = null;
                                              ImageGeoTagList.ItemsSource = m_Pictures;
                                              IsEnabled = true;
                                            }));
        });
        // Below-normal priority keeps the UI thread responsive during the save loop.
        worker.Priority = System.Threading.ThreadPriority.BelowNormal;
        worker.Start();
      }
    }

    /// <summary>
    /// NaN marks a picture as having no coordinates. The GPS time goes back to the shot time.
    /// Nothing is written to the files until Apply is used.
    /// </summary>
    private void ClearGeoTagButtonClick(object sender, RoutedEventArgs e)
    {
      if (MessageBox.Show("Do you want to remove the geo-tags on the pictures?", "Remove geo-tags?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
      {
        foreach (var picture in m_Pictures)
        {
          picture.Latitude = Double.NaN;
          picture.Longitude = Double.NaN;
          picture.Picture.PictureGPSDateTime = picture.Picture.PictureShotDateTime;
        }
        ImageGeoTagList.ItemsSource = null;
        ImageGeoTagList.ItemsSource = m_Pictures;
      }
    }

    /// <summary>
    /// Only warns. e.Cancel is never set, so the window closes even when there are unsaved changes.
    /// </summary>
    private void GeoTaggingWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      bool modified = false;
      foreach (var picture in m_Pictures)
      {
        // Once one modified picture is found, the short-circuit skips reading the rest.
        modified = modified || picture.GPSModified;
      }
      if (modified)
      {
        MessageBox.Show("There are still some geo-tags modified but not saved.\nClick Apply button will save all geo-tags.", "Close", MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
    }

    private void TimeOffsetTextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {
        // Only the form "-d:h:m:s" parses, so the offset can only go backwards. Any other text,
        // including the "0:0:0:0" set at startup, resets the box and the offset to zero. That
        // reset changes the text again, fails to parse once more and sets the same text.
        m_TimeOffset = TimeSpan.ParseExact(TimeOffset.Text, @"\-d\:h\:m\:s", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.TimeSpanStyles.AssumeNegative);
      }
      catch (Exception)
      {
        m_TimeOffset = TimeSpan.Zero;
        TimeOffset.Text = "0:0:0:0";
      }

    }
  }
}
