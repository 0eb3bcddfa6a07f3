/*
 * Builds the main window around one shared SettingsService, which supplies tool paths and the
 * output folder. That instance goes to the three services and to the view model set as
 * DataContext. At startup it warns when either tool executable is absent but still opens the
 * window. The handlers drive a custom title bar for dragging, minimising, the maximise toggle and
 * closing. They also open the output folder and run the yt-dlp self-update.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using QualityDownloader.Models;
using QualityDownloader.Services;
using QualityDownloader.Utils;
using QualityDownloader.ViewModels;

namespace QualityDownloader
{
    public partial class MainWindow : Window
    {
        private readonly SettingsService _settings;

        public MainWindow()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _settings = new SettingsService();

            DataContext = new MainViewModel(
                new VideoInfoService(_settings),
                new DownloadService(_settings),
                new EncodeService(_settings),
                _settings
            );

            // Provera prisustva yt-dlp i ffmpeg
            if (!File.Exists(_settings.YtDlpPath) || !File.Exists(_settings.FfmpegPath))
            {
                MessageBox.Show("Nedostaju yt-dlp.exe ili ffmpeg.exe u folderu 'tools'.");
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored here.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Max_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = (this.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder may not exist before the first download. Creating it lets explorer open
            // it; an existing folder is left as is.
            Directory.CreateDirectory(_settings.OutputDir);
            System.Diagnostics.Process.Start("explorer.exe", _settings.OutputDir);
        }

        // Ažuriranje yt-dlp iz tools/yt-dlp.exe
        private async void UpdateYtDlp_Click(object sender, RoutedEventArgs e)
        {
            // The message below appears once the process has exited. Neither its exit code nor its
            // output is read.
            await ProcessRunner.RunAsync(_settings.YtDlpPath, "-U");
            MessageBox.Show("yt-dlp update komanda izvršena.");
        }
    }
}
