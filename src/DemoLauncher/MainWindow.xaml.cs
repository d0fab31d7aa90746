/*
 * Runs the launcher window. On construction it warns when the screen is far from 16:9, and on load
 * it shows the graphics card name read through WMI and warns on AMD or Radeon adapters. Launching
 * checks that the program file exists and copies the data file into a temp folder. It then starts
 * the program with flags built from the checkboxes and radio buttons, and blocks until the program
 * exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Input;

namespace SolbeFen
{
  public partial class MainWindow
  {
    public MainWindow()
    {
      InitializeComponent();
      var w = SystemParameters.PrimaryScreenWidth;
      var h = SystemParameters.PrimaryScreenHeight;
      // Width over height of the primary screen; e.g. 1920/1200 = 1.6 is about 0.18 from 16:9,
      // past the 0.1 tolerance, so the warning shows.
      var screenAspectRatio = w / h;
      // typical = 2560 / 1440 = 1.77...
      const double expectedRatio = 1.7777777777777777;
      if (Math.Abs(screenAspectRatio - expectedRatio) > 0.1)
      {
        AspectWarnTb.Visibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// Each checked option adds its flag, and every quality mode but low adds a render size; only
    /// "windowed" lacks a leading space, e.g. " showfps mode=high rw=1920 rh=1080" when it is
    /// unchecked.
    /// </summary>
    private string BuildCommandLine()
    {
      var sb = new System.Text.StringBuilder();
      if (CbWindowed.IsChecked == true)
      {
        sb.Append("windowed");
      }
      if (CbShowFps.IsChecked == true)
      {
        sb.Append(" showfps");
      }
      if (RbLowQuality.IsChecked == true)
      {
        sb.Append(" mode=low");
      }
      if (RbMediumQuality.IsChecked == true)
      {
        sb.Append(" mode=medium rw=1440 rh=810");
      }
      if (RbHighQuality.IsChecked == true)
      {
        sb.Append(" mode=high rw=1920 rh=1080");
      }
      if (RbCrazyUltra.IsChecked == true)
      {
        sb.Append(" mode=ultra rw=2560 rh=1440");
      }
      if (RbCrazyUltraWannabe.IsChecked == true)
      {
        sb.Append(" mode=wultra rw=1920 rh=1080");
      }

      return sb.ToString();
    }

    private void LaunchButton_OnClick(object sender, RoutedEventArgs e)
    {
      // Only the program file is checked here; the data file is read later in UnpackResources.
      if (File.Exists(LauncherConstants.ExeName) == false)
      {
        MessageBox.Show("Missing files in the archive. Please download the demo again");
        return;
      }

      Mouse.OverrideCursor = Cursors.Wait;
      // Writes the data file into the temp folder, which becomes the program's working directory
      // below.
      UnpackResources();

      var info = new ProcessStartInfo
      {
        CreateNoWindow = true,
        UseShellExecute = false,
        FileName = LauncherConstants.ExeName,
        WindowStyle = ProcessWindowStyle.Normal,
        WorkingDirectory = Path.GetDirectoryName(UncompressedFilename),
        Arguments = BuildCommandLine(),
      };
      try
      {
        using var process = Process.Start(info);
        // Blocks the UI thread until the demo exits, so the wait cursor lasts the whole run; it is
        // reset after both success and a start failure.
        process.WaitForExit();
      }
      catch (Exception ex)
      {
        MessageBox.Show("The demo could not be started: " + ex.Message);
      }
      Mouse.OverrideCursor = Cursors.Arrow;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void MainWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
      // DragMove needs the left button held down, so other buttons are ignored.
      if (e.ChangedButton == MouseButton.Left)
      {
        DragMove();
      }
    }

    private void ShowNFOButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
      if (File.Exists(LauncherConstants.NfoFilename))
      {
        Process.Start("notepad.exe", LauncherConstants.NfoFilename);
        return;
      }
      MessageBox.Show("NFO file not found?!", "NFO not found", MessageBoxButton.OK, MessageBoxImage.Hand);
    }

    private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
    {
      Process.Start(LauncherConstants.WebUrl);
    }

    private void UnpackResources()
    {
      // The data is read before the temp folder is cleared, then written into a newly created
      // folder.
      var data = File.ReadAllBytes(LauncherConstants.DataFile);
      RemoveTempDirectory();
      Directory.CreateDirectory(Path.GetDirectoryName(UncompressedFilename) ?? string.Empty);
      File.WriteAllBytes(UncompressedFilename, data);
    }

    private void RemoveTempDirectory()
    {
      var tempDirectory = Path.GetDirectoryName(UncompressedFilename);
      // Errors are ignored here; UnpackResources creates the folder again after this call either
      // way.
      try
      {
        if (Directory.Exists(tempDirectory))
        {
          Directory.Delete(tempDirectory);
        }
        else
        {
          Directory.CreateDirectory(tempDirectory ?? string.Empty);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// System temp path, then the unpack folder, then the data file name.
    /// </summary>
    private string UncompressedFilename => Path.Combine(Path.Combine(Path.GetTempPath(), LauncherConstants.UnpackFolder), LauncherConstants.DataFile);

    private string GetGraphicsCardName()
    {
      using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DisplayConfiguration");
      using var configurations = searcher.Get();
      // Stays empty when no adapter reports a Description; with several, the last one read wins.
      var result = string.Empty;
      foreach (var prop in configurations.Cast<ManagementBaseObject>().SelectMany(managementBaseObject => managementBaseObject.Properties.Cast<PropertyData>().Where(prop => prop.Name == "Description")))
      {
        result = prop.Value.ToString();
      }
      return result;
    }

    private bool IsAmdOrRadeon()
    {
      var lowerCase = GetGraphicsCardName().ToLowerInvariant();
      return lowerCase.StartsWith("amd") || lowerCase.Contains("radeon");
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // The WMI query runs here and again inside IsAmdOrRadeon.
      GfxCardTb.Text = "Graphics card: " + GetGraphicsCardName();
      if (IsAmdOrRadeon())
      {
        MessageBox.Show("This demo works best with NVIDIA cards and Intel CPUs.\nPlease note that the demo might not start, sorry.");
      }
    }
  }
}
