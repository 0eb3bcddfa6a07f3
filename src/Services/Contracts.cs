namespace QualityDownloader.Services;

/// <summary>
/// Resolves a video page URL into its title and the list of streams that can be downloaded.
/// </summary>
public interface IVideoInfoService {
    Task<Models.VideoInfo> GetInfoAsync(string url);
}

public interface ISettingsService {
    string YtDlpPath { get; }
    string FfmpegPath { get; }
    string OutputDir { get; }
    IEnumerable<Models.EncodeProfile> GetDefaultProfiles();
}

public interface IDownloadService {
    /// <summary>
    /// Progress and status arrive through callbacks while the task runs; remuxing to MP4 is on
    /// unless the caller passes false.
    /// </summary>
    Task<DownloadResult> DownloadAsync(string url, Models.StreamOption selected, Action<double> onProgress, Action<string> onStatus, bool remuxToMp4 = true);
}

/// <summary>
/// Re-encodes a file already on disk, using an encoding profile.
/// </summary>
public interface IEncodeService {
    Task<string?> TranscodeAsync(string input, Models.EncodeProfile profile, bool useHw, Action<double> onProgress, Action<string> onStatus, bool gpuScaleTo4K = false);
}
