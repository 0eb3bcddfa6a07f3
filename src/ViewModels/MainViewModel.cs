/*
 * View model for the window's three steps: analyze a URL, download one stream, transcode the last
 * download. Url enables Analyze, which fills StreamOptions and the resolution list.
 * SelectedResolution drives ApplyFilters into FilteredStreams, and SelectedStream enables
 * Download. The resulting LastDownloadedPath enables Transcode. Service callbacks set Progress and
 * Status. Setters return early on an equal value, so repeats raise no notification or requery.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using QualityDownloader.Models;
using QualityDownloader.Services;
using QualityDownloader.Utils;

namespace QualityDownloader.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The services come in only through the constructor, as interfaces. _settings is read only
        /// there, to load the profiles.
        /// </summary>
        private readonly IVideoInfoService _videoInfo;
        private readonly IDownloadService _download;
        private readonly IEncodeService _encode;
        private readonly ISettingsService _settings;

        public RelayCommand AnalyzeCommand { get; }
        public RelayCommand DownloadCommand { get; }
        public RelayCommand TranscodeCommand { get; }

        // raw ponude sa svim streamovima
        public ObservableCollection<StreamOption> StreamOptions { get; } = new ObservableCollection<StreamOption>();

        // filtrirane/sortirane ponude prikazane korisniku
        public ObservableCollection<StreamOption> FilteredStreams { get; } = new ObservableCollection<StreamOption>();

        private string? _url;
        // The URL that the listed streams came from; Download uses it with their format id.
        private string? _analyzedUrl;
        public string? Url
        {
            get => _url;
            set
            {
                if (_url == value) return;
                _url = value;
                OnPropertyChanged();
                Status = string.IsNullOrWhiteSpace(_url) ? "Ready" : "URL set";
                // Each call invalidates every command through CommandManager, so these three calls
                // have the effect of one.
                AnalyzeCommand.RaiseCanExecuteChanged();
                DownloadCommand.RaiseCanExecuteChanged();
                TranscodeCommand.RaiseCanExecuteChanged();
            }
        }

        private StreamOption? _selectedStream;
        public StreamOption? SelectedStream
        {
            get => _selectedStream;
            set
            {
                if (_selectedStream == value) return;
                _selectedStream = value;
                OnPropertyChanged();
                DownloadCommand.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<EncodeProfile> EncodeProfiles { get; }

        private EncodeProfile? _selectedProfile;
        public EncodeProfile? SelectedEncodeProfile
        {
            get => _selectedProfile;
            set
            {
                if (_selectedProfile == value) return;
                _selectedProfile = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Hardware encoding starts enabled, GPU scaling disabled.
        /// </summary>
        private bool _useHw = true;
        public bool UseHardware
        {
            get => _useHw;
            set { if (_useHw == value) return; _useHw = value; OnPropertyChanged(); }
        }

        private bool _gpuScale = false;
        public bool GpuScale
        {
            get => _gpuScale;
            set { if (_gpuScale == value) return; _gpuScale = value; OnPropertyChanged(); }
        }

        private bool _remuxToMp4 = true;
        public bool RemuxToMp4
        {
            get => _remuxToMp4;
            set { if (_remuxToMp4 == value) return; _remuxToMp4 = value; OnPropertyChanged(); }
        }

        // Resolution ComboBox
        public ObservableCollection<string> AvailableResolutions { get; } = new ObservableCollection<string>();
        private string? _selectedResolution;
        public string? SelectedResolution
        {
            get => _selectedResolution;
            set
            {
                if (_selectedResolution == value) return;
                _selectedResolution = value;
                OnPropertyChanged();
                // Refilters on every change, including the default chosen in AnalyzeAsync.
                ApplyFilters();
            }
        }

        private string _status = "Ready";
        public string Status
        {
            get => _status;
            set { if (_status == value) return; _status = value; OnPropertyChanged(); }
        }

        private double _progress;
        public double Progress
        {
            get => _progress;
            set { if (_progress == value) return; _progress = value; OnPropertyChanged(); }
        }

        private string? _lastDownloadedPath;
        public string? LastDownloadedPath
        {
            get => _lastDownloadedPath;
            set { if (_lastDownloadedPath == value) return; _lastDownloadedPath = value; OnPropertyChanged(); TranscodeCommand.RaiseCanExecuteChanged(); }
        }

        public MainViewModel(IVideoInfoService videoInfo, IDownloadService download, IEncodeService encode, ISettingsService settings)
        {
            _videoInfo = videoInfo;
            _download = download;
            _encode = encode;
            _settings = settings;

            // Analyze needs a non-blank Url, Download a selected stream and Transcode a downloaded
            // path.
            AnalyzeCommand = new RelayCommand(async _ => await AnalyzeAsync(), _ => !string.IsNullOrWhiteSpace(Url));
            DownloadCommand = new RelayCommand(async _ => await DownloadAsync(), _ => SelectedStream != null);
            TranscodeCommand = new RelayCommand(async _ => await TranscodeAsync(), _ => !string.IsNullOrWhiteSpace(LastDownloadedPath));

            // Profiles are copied once. No profile is preselected, so SelectedEncodeProfile stays
            // null until the view sets it.
            EncodeProfiles = new ObservableCollection<EncodeProfile>(_settings.GetDefaultProfiles());
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private async Task AnalyzeAsync()
        {
            Status = "Analyzing...";
            StreamOptions.Clear();
            FilteredStreams.Clear();
            AvailableResolutions.Clear();
            // The URL is captured here, so later edits to Url do not change what Download fetches
            // for these streams.
            _analyzedUrl = Url;

            // Exceptions propagate out through RelayCommand.Execute to the dispatcher handler,
            // leaving Status at "Analyzing...".
            var info = await _videoInfo.GetInfoAsync(Url!);
            foreach (var o in info.Streams)
                StreamOptions.Add(o);

            // distinct resolution list (no set comparator)
            var distinct = this.StreamOptions
                .Select(s => s.Resolution)
                .Where(r => !string.IsNullOrWhiteSpace(r) && r != "unknown")
                .Distinct()
                .Select(r => new { R = r, V = TryResToInt(r) })
                .OrderByDescending(x => x.V)
                .Select(x => x.R)
                .ToList();

            // Resolutions are sorted by their numeric value, descending. Example: 1080p, 2160p,
            // 720p become 2160p, 1080p, 720p. Labels that do not parse count as 0 and sort last.
            foreach (var r in distinct)
                AvailableResolutions.Add(r);

            // With no usable resolution, "unknown" is offered, and it matches only streams
            // labelled "unknown".
            if (AvailableResolutions.Count == 0)
                AvailableResolutions.Add("unknown");

            // najveća rezolucija
            if (SelectedResolution == null)
                SelectedResolution = AvailableResolutions.FirstOrDefault();

            // Called explicitly because on re-analysis the earlier resolution is kept and the
            // setter does not run. If that resolution is not among the new streams,
            // FilteredStreams ends up empty.
            ApplyFilters();
            // The first entry has the highest resolution, frame rate and codec rank. It is null
            // when the list is empty, which disables Download.
            SelectedStream = FilteredStreams.FirstOrDefault();
            Status = "Select stream and Download";
        }

        private async Task DownloadAsync()
        {
            if (SelectedStream == null) return;
            Status = "Downloading...";
            Progress = 0;

            // Callbacks fire for each yt-dlp line from pool threads, so Status shows the latest
            // raw line until completion.
            var result = await _download.DownloadAsync(
                _analyzedUrl!, SelectedStream,
                p => Progress = p,
                msg => Status = msg,
                RemuxToMp4
            );

            // May be null when no file was found, which keeps Transcode disabled.
            LastDownloadedPath = result.OutputPath;
            Status = "Download complete";
        }

        private async Task TranscodeAsync()
        {
            // Execute can run without the predicate being checked, so the guard repeats it.
            if (string.IsNullOrWhiteSpace(LastDownloadedPath)) return;
            Status = "Transcoding...";
            Progress = 0;

            var output = await _encode.TranscodeAsync(
                LastDownloadedPath,
                SelectedEncodeProfile!,
                UseHardware,
                p => Progress = p,
                msg => Status = msg,
                GpuScale
            );

            Status = $"Transcode done: {output}";
        }

        // Filteri
        private void ApplyFilters()
        {
            // Rebuilt from scratch from StreamOptions on each call.
            FilteredStreams.Clear();

            // Audio-only streams are dropped. The rest sort by resolution descending, then frame
            // rate descending, then codec rank ascending. Example: two 1080p 60 fps streams in VP9
            // and H.264 list VP9 first.
            IEnumerable<StreamOption> query = this.StreamOptions.AsEnumerable();

            // 1) rezolucija
            if (!string.IsNullOrWhiteSpace(SelectedResolution))
                query = query.Where(s => s.Resolution == SelectedResolution);

            // 2) sortiranje: rezolucija DESC → FPS DESC → codec rank ASC
            query = query
                .Where(s => s.MediaType != "audio-only")
                .OrderByDescending(s => TryResToInt(s.Resolution))
                .ThenByDescending(s => s.Fps)
                .ThenBy(s => CodecRank(s.Codec));

            foreach (var s in query)
                FilteredStreams.Add(s);
        }

        private static int TryResToInt(string? r)
        {
            // Removes every 'p' and parses the rest. Example: "1080p" gives 1080, while
            // "1920x1080" and "unknown" give 0.
            if (string.IsNullOrWhiteSpace(r)) return 0;
            r = r.Trim().ToLowerInvariant().Replace("p", "");
            return int.TryParse(r, out var n) ? n : 0;
        }

        private static int CodecRank(string? codec)
        {
            // Labels must match exactly. Any other codec ranks 9 and sorts after the four listed.
            return codec switch
            {
                "AV1" => 0,
                "VP9" => 1,
                "H.265" => 2,
                "H.264" => 3,
                _ => 9
            };
        }
    }
}
