using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QualityDownloader.Models;

namespace QualityDownloader.Services
{
    /// <summary>
    /// Resolves a video page URL into its title and the list of streams that can be downloaded.
    /// The view model uses only these interfaces, so another implementation can be supplied through
    /// the MainViewModel constructor.
    /// </summary>
    public interface IVideoInfoService
    {
        Task<VideoInfo> GetInfoAsync(string url);
    }

    public interface IDownloadService
    {
        /// <summary>
        /// Progress and status arrive through callbacks while the task runs; remuxing to MP4 is on
        /// unless the caller passes false.
        /// </summary>
        Task<DownloadResult> DownloadAsync(
            string url,
            StreamOption selected,
            Action<double>? onProgress,
            Action<string>? onStatus,
            bool remuxToMp4 = true
        );
    }

    /// <summary>
    /// Re-encodes a file already on disk, using an encoding profile.
    /// gpuScaleTo4K has an effect only when useHw is true.
    /// </summary>
    public interface IEncodeService
    {
        Task<string> TranscodeAsync(
            string input,
            EncodeProfile profile,
            bool useHw,
            Action<double>? onProgress,
            Action<string>? onStatus,
            bool gpuScaleTo4K = false
        );
    }

    /// <summary>
    /// The paths are returned as strings; the interface does not check that the files or folder
    /// exist.
    /// </summary>
    public interface ISettingsService
    {
        string YtDlpPath { get; }
        string FfmpegPath { get; }
        string OutputDir { get; }
        IEnumerable<EncodeProfile> GetDefaultProfiles();
    }
}
