/*
 * Integration tests that run the real analysis, download and encode services against the stub
 * site, then check the files they write with ffprobe. Each test that needs an input calls
 * Download, which first empties the shared output folder, so the tests only hold when run one at a
 * time. Probe joins ffprobe's CSV output with commas, so an expected string such as "video,audio"
 * lists the values in ffprobe's output order.
 */
using System.Collections.Concurrent;
using QualityDownloader.Models;
using QualityDownloader.Services;
using QualityDownloader.Utils;
using Xunit;

// The jobs share the output folder that SettingsService names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualityDownloader.Tests;

/// <summary>
/// Runs under stubs/site.sh, which serves a two-second clip and names its manifest in QD_SITE_URL.
/// </summary>
public class JobTests
{
    /// <summary>
    /// If the variable is missing, the static initialiser throws, so every test fails before any
    /// request is made.
    /// </summary>
    private static readonly string Site = Environment.GetEnvironmentVariable("QD_SITE_URL")
        ?? throw new InvalidOperationException("Run the tests through stubs/site.sh.");

    private readonly SettingsService _settings = new();

    [Fact]
    public async Task Analyze_lists_video_streams_by_height_then_audio()
    {
        var info = await new VideoInfoService(_settings).GetInfoAsync(Site);
        // The expected order is the 720p video, then the 360p video, then audio. The audio entry
        // has no height and shows "unknown", and its empty Codec leaves the double space.
        Assert.Equal(
            new[] { "0 720p H.264 video-only 1500 kbps", "1 360p H.264 video-only 500 kbps", "2 unknown  audio-only 128 kbps" },
            info.Streams.Select(s => $"{s.Id} {s.Resolution} {s.Codec} {s.MediaType} {s.ApproxBitrate}"));

        // A manifest the stub does not serve gives an empty stream list, not an exception.
        var missing = await new VideoInfoService(_settings).GetInfoAsync(Site.Replace("clip.mpd", "missing.mpd"));
        Assert.Empty(missing.Streams);
    }

    [Fact]
    public async Task Download_returns_merged_file_then_its_remux()
    {
        // The bag collects each progress value, and the test then checks that a final 100 arrived.
        var progress = new ConcurrentBag<double>();
        var merged = await Download(remuxToMp4: false, progress);
        Assert.Equal(Path.Combine(_settings.OutputDir, "clip.mp4"), merged);
        Assert.Equal("video,audio", await Probe("-show_entries stream=codec_type", merged));
        Assert.Contains(100d, progress);

        // Download empties the folder again, so the remux result is checked on its own.
        var remuxed = await Download(remuxToMp4: true, new ConcurrentBag<double>());
        Assert.Equal(Path.Combine(_settings.OutputDir, "clip_remux.mp4"), remuxed);
        Assert.True(File.Exists(remuxed));
    }

    /// <summary>
    /// Spaces, dots, commas and parentheses in the profile name become underscores in the file
    /// name, as in "H.264 (NVENC, kompatibilnost)" to "H_264__NVENC__kompatibilnost". Only the
    /// hardware case with GPU scaling expects 3840x2160; the others keep the 1280x720 source.
    /// </summary>
    [Theory]
    [InlineData("HEVC 10-bit (x265)", false, false, "clip_HEVC_10-bit__x265.mp4", "hevc,1280,720")]
    [InlineData("H.264 (NVENC, kompatibilnost)", false, false, "clip_H_264__NVENC__kompatibilnost.mp4", "h264,1280,720")]
    [InlineData("H.264 (NVENC, kompatibilnost)", true, true, "clip_H_264__NVENC__kompatibilnost.mp4", "h264,3840,2160")]
    public async Task Transcode_writes_profile_codec(string profileName, bool useHw, bool gpuScale, string name, string codecAndSize)
    {
        var input = await Download(remuxToMp4: false, new ConcurrentBag<double>());
        var profile = _settings.GetDefaultProfiles().Single(p => p.Name == profileName);
        var progress = new ConcurrentBag<double>();

        var output = await new EncodeService(_settings).TranscodeAsync(input, profile, useHw, progress.Add, null, gpuScale);

        Assert.Equal(Path.Combine(_settings.OutputDir, name), output);
        Assert.Equal(codecAndSize, await Probe("-select_streams v:0 -show_entries stream=codec_name,width,height", output));
        Assert.Contains(100d, progress);
    }

    [Fact]
    public async Task Failed_download_or_transcode_throws_instead_of_returning_a_file()
    {
        // The earlier download's files stay in the folder and must not come back as the result.
        var input = await Download(remuxToMp4: true, new ConcurrentBag<double>());
        // Id "0" is the 720p video stream that analysis lists first.
        var stream = new StreamOption { Id = "0" };
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new DownloadService(_settings).DownloadAsync(Site.Replace("clip.mpd", "missing.mpd"), stream, null, null));

        // With its source deleted, the transcode must throw rather than return a path.
        File.Delete(input);
        var profile = _settings.GetDefaultProfiles().First();
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new EncodeService(_settings).TranscodeAsync(input, profile, false, null, null));
    }

    // yt-dlp skips a file that it already has, so each download starts from an empty folder.
    private async Task<string> Download(bool remuxToMp4, ConcurrentBag<double> progress)
    {
        // The delete is recursive, so it also removes merged and remux files left by earlier
        // tests.
        if (Directory.Exists(_settings.OutputDir)) Directory.Delete(_settings.OutputDir, true);
        var stream = new StreamOption { Id = "0" };
        var result = await new DownloadService(_settings).DownloadAsync(Site, stream, progress.Add, null, remuxToMp4);
        return result.OutputPath!;
    }

    private static async Task<string> Probe(string entries, string file)
    {
        var lines = new ConcurrentQueue<string>();
        // With "-v error" ffprobe prints only errors, and "csv=p=0" drops the section name, so
        // each line holds only the requested values.
        await ProcessRunner.RunAsync("ffprobe", $"-v error {entries} -of csv=p=0 \"{file}\"", onStdOut: lines.Enqueue);
        return string.Join(",", lines);
    }
}
