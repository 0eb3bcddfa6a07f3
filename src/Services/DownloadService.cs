/*
 * Downloads one chosen stream with yt-dlp, merged with the best audio, then optionally remuxes the
 * file with ffmpeg. Every stdout and stderr line of yt-dlp goes through one handler. That handler
 * reports percentages, captures the merged file name and forwards the raw line as status. If no
 * merge line appears, the newest file in the output folder becomes the result. A non-zero yt-dlp
 * exit throws, while a failed remux only falls back to the previous file.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QualityDownloader.Models;
using QualityDownloader.Utils;

namespace QualityDownloader.Services
{
    /// <summary>
    /// OutputPath is null when no merge line was seen and the output folder holds no files.
    /// </summary>
    public class DownloadResult
    {
        public string? OutputPath { get; set; }
    }

    public class DownloadService : IDownloadService
    {
        private readonly ISettingsService _settings;

        public DownloadService(ISettingsService settings) => _settings = settings;

        public async Task<DownloadResult> DownloadAsync(
            string url,
            StreamOption selected,
            Action<double>? onProgress,
            Action<string>? onStatus,
            bool remuxToMp4 = true)
        {
            Directory.CreateDirectory(_settings.OutputDir);

            // yt-dlp format selector: the chosen format plus the best audio, or the best single
            // file when that pair is unavailable. Example: id 137 gives "137+bestaudio/best".
            var format = $"{selected.Id}+bestaudio/best";
            // yt-dlp fills %(title)s and %(ext)s per video, so the file name follows the video
            // title.
            var outTemplate = Path.Combine(_settings.OutputDir, "%(title)s.%(ext)s");
            var args = $"-f {format} -o {Q(outTemplate)} {Q(url)} --no-playlist";

            string? lastFile = null;

            // yt-dlp writes progress and the merge line to stdout, warnings to stderr.
            Action<string> onLine = line =>
                {
                    if (line.Contains("[download]", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "[download]  42.5% of 10.00MiB" reports 42.5. Values are capped
                        // at 100.
                        var m = Regex.Match(line, @"\b(\d{1,3}(?:\.\d)?)%");
                        if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
                            onProgress?.Invoke(Math.Min(100, p));
                    }
                    if (line.Contains("Merging formats into", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the first double-quoted text on the merge line as the merged file
                        // path.
                        var m = Regex.Match(line, "\"(.+?)\"");
                        if (m.Success) lastFile = m.Groups[1].Value;
                    }
                    onStatus?.Invoke(line);
                };
            var exit = await ProcessRunner.RunAsync(_settings.YtDlpPath, args, onLine, onLine);
            if (exit != 0) throw new InvalidOperationException($"yt-dlp exited with code {exit}");

            if (string.IsNullOrEmpty(lastFile))
            {
                // Newest file by last write time in the output folder; null when the folder is
                // empty.
                lastFile = Directory.GetFiles(_settings.OutputDir)
                                    .OrderByDescending(File.GetLastWriteTimeUtc)
                                    .FirstOrDefault();
            }

            // Optional remux to MP4 (copy streams) for correct container
            if (remuxToMp4 && File.Exists(lastFile))
            {
                // The remux writes a new file beside the download, and the download itself is
                // kept. Example: "Clip.webm" becomes "Clip_remux.mp4".
                var mp4Out = Path.Combine(Path.GetDirectoryName(lastFile)!, Path.GetFileNameWithoutExtension(lastFile) + "_remux.mp4");
                // -c copy copies the streams without re-encoding, and -y overwrites an earlier
                // remux of the same name.
                exit = await ProcessRunner.RunAsync(_settings.FfmpegPath, $"-y -i {Q(lastFile)} -c copy {Q(mp4Out)}");
                if (exit == 0 && File.Exists(mp4Out))
                {
                    lastFile = mp4Out;
                }
                else
                {
                    // If MP4 remux fails, try MKV remux so that file is at least containerized correctly
                    var mkvOut = Path.Combine(Path.GetDirectoryName(lastFile)!, Path.GetFileNameWithoutExtension(lastFile) + "_remux.mkv");
                    // If the MKV remux also fails, lastFile stays the unremuxed download.
                    exit = await ProcessRunner.RunAsync(_settings.FfmpegPath, $"-y -i {Q(lastFile)} -c copy {Q(mkvOut)}");
                    if (exit == 0 && File.Exists(mkvOut))
                        lastFile = mkvOut;
                }
            }

            return new DownloadResult { OutputPath = lastFile };
        }

        /// <summary>
        /// Quotes an argument for the Windows command line. Backslashes before a quote are doubled
        /// and the quote is escaped. Trailing backslashes are doubled so the closing quote stays
        /// literal. Example: C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string Q(string s)
        {
            if (s == null) return "\"\"";
            var escaped = Regex.Replace(s, @"(\\*)""", "$1$1\\\"");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return $"\"{escaped}\"";
        }
    }
}
