using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QualityDownloader.Models;

namespace QualityDownloader.Services
{
    /// <summary>
    /// The view model uses only these interfaces, so another implementation can be supplied through
    /// the MainViewModel constructor.
    /// </summary>
    public interface IVideoInfoService
    {
        Task<VideoInfo> GetInfoAsync(string url);
    }

    public interface IDownloadService
    {
        Task<DownloadResult> DownloadAsync(
            string url,
            StreamOption selected,
            Action<double>? onProgress,
            Action<string>? onStatus,
            bool remuxToMp4 = true
        );
    }

    /// <summary>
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
