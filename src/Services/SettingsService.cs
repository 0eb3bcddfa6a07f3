/*
 * Fixed settings with no stored state. The tool executables live in a tools folder under the
 * application base directory. Output goes to a QualityDownloader folder inside the user's Videos
 * folder. Each path is recomputed on every read. GetDefaultProfiles is an iterator, so each
 * enumeration yields five new profile instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QualityDownloader.Models;

namespace QualityDownloader.Services
{
    public class SettingsService : ISettingsService
    {
        public string YtDlpPath => Path.Combine(AppContext.BaseDirectory, "tools", "yt-dlp.exe");
        public string FfmpegPath => Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");

        public string OutputDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "QualityDownloader"
        );

        public IEnumerable<EncodeProfile> GetDefaultProfiles()
        {
            // The main10 profile pairs with the p010le 10-bit pixel format. With hardware off,
            // EncodeService switches this to libx265 and drops -preset p5.
            yield return new EncodeProfile
            {
                Name = "HEVC 4K 10-bit (NVENC)",
                VideoCodec = "hevc_nvenc",
                Container = "mp4",
                ExtraArgs = "-profile:v main10 -pix_fmt p010le -preset p5 -rc vbr -cq 20 -b:v 0 -spatial-aq 1 -aq-strength 8 -temporal-aq 1 -rc-lookahead 32 -bf 4 -b_ref_mode middle -c:a aac -b:a 192k"
            };

            yield return new EncodeProfile
            {
                Name = "H.264 (NVENC, kompatibilnost)",
                VideoCodec = "h264_nvenc",
                Container = "mp4",
                ExtraArgs = "-preset p5 -rc vbr -cq 19 -b:v 0 -spatial-aq 1 -aq-strength 8 -temporal-aq 1 -rc-lookahead 20 -bf 3 -c:a aac -b:a 192k"
            };

            // av1_nvenc has no software substitute in EncodeService, so this profile keeps the
            // NVENC encoder even with hardware off.
            yield return new EncodeProfile
            {
                Name = "AV1 (NVENC, novije GPU)",
                VideoCodec = "av1_nvenc",
                Container = "mkv",
                ExtraArgs = "-cq 28 -preset p5 -rc constqp -bf 5 -c:a aac -b:a 192k"
            };

            yield return new EncodeProfile
            {
                Name = "HEVC 10-bit (x265)",
                VideoCodec = "libx265",
                Container = "mp4",
                ExtraArgs = "-pix_fmt yuv420p10le -crf 18 -preset slow -c:a aac -b:a 192k"
            };

            // Both video and audio are copied, so only the container changes, to mkv. Every other
            // profile re-encodes audio to AAC at 192k.
            yield return new EncodeProfile
            {
                Name = "Copy (remux)",
                VideoCodec = "copy",
                Container = "mkv",
                ExtraArgs = "-c:a copy"
            };
        }
    }
}
