/*
 * Re-encodes a file with ffmpeg by an EncodeProfile and writes the result beside the input under a
 * name built from the profile. ffmpeg first runs on the input alone to read its Duration. Each
 * "time=" in the encoding run's stderr then becomes a percentage of that duration. With hardware
 * off, the NVENC H.264 and HEVC codecs are swapped for software encoders and NVENC presets are
 * removed. A non-zero exit throws.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QualityDownloader.Models;
using QualityDownloader.Utils;

namespace QualityDownloader.Services
{
    public class EncodeService : IEncodeService
    {
        private readonly ISettingsService _settings;

        public EncodeService(ISettingsService settings) => _settings = settings;

        public async Task<string> TranscodeAsync(
            string input,
            EncodeProfile profile,
            bool useHw,
            Action<double>? onProgress,
            Action<string>? onStatus,
            bool gpuScaleTo4K = false)
        {
            // Sanitizuj naziv profila za safe filename
            string safeProfile = Sanitize(profile.Name);

            // Example: input Clip.mp4, profile "HEVC 10-bit (x265)", container mp4 gives
            // "Clip_HEVC_10-bit__x265.mp4". Because of -y, a second run with the same input and
            // profile overwrites it.
            var outName = $"{Path.GetFileNameWithoutExtension(input)}_{safeProfile}.{profile.Container}";
            var output = Path.Combine(Path.GetDirectoryName(input)!, outName);

            var vcodec = profile.VideoCodec;
            // Only these two codecs have a software substitute; av1_nvenc and the others pass
            // through unchanged.
            if (vcodec == "hevc_nvenc" && !useHw) vcodec = "libx265";
            if (vcodec == "h264_nvenc" && !useHw) vcodec = "libx264";
            // The software encoders refuse the NVENC presets p1-p7, so a fallback leaves them out.
            var extraArgs = vcodec == profile.VideoCodec ? profile.ExtraArgs : Regex.Replace(profile.ExtraArgs ?? "", @"-preset p[1-7]\b", "");

            // GPU filteri moraju biti pre -c:v
            var hwAccel = useHw ? "-hwaccel cuda " : "";
            string extraFilters = "";
            // The scale filter is placed after the input and before -c:v, and it only applies when
            // hardware decoding is active; the decoded frames then stay in GPU memory for it.
            if (useHw && gpuScaleTo4K)
            {
                // Keeps decoded frames in CUDA memory so the scale_npp filter can work on them
                // directly.
                hwAccel += "-hwaccel_output_format cuda ";
                extraFilters = "-vf \"scale_npp=3840:2160:interp_algo=lanczos\" ";
            }

            // Example with hardware on and no scaling: -y -hwaccel cuda -i "in" -c:v hevc_nvenc
            // <profile args> "out".
            var args = $"-y {hwAccel}-i {Q(input)} {extraFilters}-c:v {vcodec} {extraArgs} {Q(output)}";

            // If no duration is found, the value is zero and no progress is reported, though
            // status lines still flow.
            TimeSpan duration = await ProbeDurationAsync(input);

            var exit = await ProcessRunner.RunAsync(
                _settings.FfmpegPath, args,
                onStdOut: null,
                onStdErr: line =>
                {
                    // Only whole seconds are used. Example: time=00:01:30.50 against a 00:03:00
                    // duration gives 50.
                    var m = Regex.Match(line, @"time=(\d+):(\d+):(\d+)\.(\d+)");
                    if (m.Success && duration.TotalSeconds > 0)
                    {
                        int h = SafeInt(m.Groups[1].Value);
                        int mi = SafeInt(m.Groups[2].Value);
                        int s = SafeInt(m.Groups[3].Value);
                        var cur = new TimeSpan(h, mi, s);
                        var pct = Math.Clamp(cur.TotalSeconds / duration.TotalSeconds * 100.0, 0, 100);
                        onProgress?.Invoke(pct);
                    }
                    onStatus?.Invoke(line);
                });
            if (exit != 0) throw new InvalidOperationException($"ffmpeg exited with code {exit}");

            return output;
        }

        private async Task<TimeSpan> ProbeDurationAsync(string input)
        {
            var all = string.Empty;
            // ffmpeg given only an input prints the stream details, including Duration, to stderr.
            // Its exit code is not used.
            await ProcessRunner.RunAsync(_settings.FfmpegPath, $"-i {Q(input)}",
                onStdErr: l => all += l + "\n");

            // Example: "Duration: 00:03:00.12" gives three minutes; the fractional part is
            // dropped.
            var m = Regex.Match(all, @"Duration:\s*(\d+):(\d+):(\d+)\.(\d+)");
            if (!m.Success) return TimeSpan.Zero;

            int h = SafeInt(m.Groups[1].Value);
            int mi = SafeInt(m.Groups[2].Value);
            int s = SafeInt(m.Groups[3].Value);

            return new TimeSpan(h, mi, s);
        }

        private static string Q(string s) => $"\"{s}\"";

        /// <summary>
        /// Characters other than letters, digits, '_' and '-' become '_', and edge underscores are
        /// trimmed. Null or empty gives "profile". A name made only of replaced characters becomes
        /// empty.
        /// </summary>
        private static string Sanitize(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "profile";
            var arr = s.ToCharArray();
            for (int i = 0; i < arr.Length; i++)
            {
                var c = arr[i];
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') arr[i] = '_';
            }
            return new string(arr).Trim('_');
        }

        private static int SafeInt(string s)
        {
            // Text that is not a number, or that overflows an int, gives 0.
            return int.TryParse(s, out var n) ? n : 0;
        }
    }
}
