/*
 * Runs yt-dlp with -F for a single URL, gathers stdout and stderr lines into one buffer, and turns
 * each line that begins with a numeric format id into a StreamOption using regex and substring
 * checks. The list is then sorted by resolution descending, then fps descending, then codec in the
 * order AV1, VP9, H.265, H.264, other. Title is set to the URL itself. Q wraps the URL as one
 * quoted command-line argument.
 */
using System.Text;
using QualityDownloader.Utils;
using QualityDownloader.Models;
using System.Text.RegularExpressions;

namespace QualityDownloader.Services;

public class VideoInfoService : IVideoInfoService {
    private readonly ISettingsService _settings;
    public VideoInfoService(ISettingsService settings) { _settings=settings; }

    public async Task<VideoInfo> GetInfoAsync(string url) {
        var buf = new StringBuilder();
        // yt-dlp -F lists formats. Tokenize text into tiny rows.
        await ProcessRunner.RunAsync(_settings.YtDlpPath, $"-F --no-playlist -- {Q(url)}",
            onStdOut: l => buf.AppendLine(l),
            onStdErr: l => buf.AppendLine(l)
        );
        // Stderr is in the same buffer, but lines without a leading number are dropped during
        // parsing.
        var list = ParseFormats(buf.ToString());
        return new VideoInfo {
            Title = url,
            Streams = list
                .OrderByDescending(s => ResToInt(s.Resolution))
                .ThenByDescending(s => s.Fps)
                .ThenBy(s => CodecRank(s.Codec))
                .ToList()
        };
    }

    private static List<StreamOption> ParseFormats(string text) {
        var list = new List<StreamOption>();
        foreach (var raw in text.Split(new[] {"\r\n","\n"}, StringSplitOptions.RemoveEmptyEntries)) {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Header and separator lines fail this match and are skipped; for "137 mp4 …" the id
            // is "137" and the next token "mp4" becomes the extension.
            var m = Regex.Match(line, @"^\s*(\d+)\b"); if (!m.Success) continue;
            var id = m.Groups[1].Value;
            var ext = Regex.Match(line, @"^\s*\d+\s+([a-zA-Z0-9]+)\b") is var em && em.Success ? em.Groups[1].Value.ToLowerInvariant() : "";
            var reM = Regex.Match(line, @"\b(\d{3,4})p\b"); string? res = reM.Success? reM.Groups[1].Value+"p": null;
            // A "1920x1080" size becomes "1080p" only when no "NNNp" token was found; heights
            // under 144 leave the resolution "unknown".
            if (string.IsNullOrEmpty(res)) { var res2 = Regex.Match(line, @"\b(\d{3,5})x(\d{3,5})\b"); if (res2.Success && int.TryParse(res2.Groups[2].Value, out var h) && h>=144) res = h+"p"; }
            if (string.IsNullOrEmpty(res)) res = "unknown";
            var fpsM = Regex.Match(line, @"\b(\d{2,3})\s*fps\b", RegexOptions.IgnoreCase); var fps = fpsM.Success? SafeInt(fpsM.Groups[1].Value):0;
            // The first match wins, so a line naming both av01 and avc1 is reported as AV1.
            var codec = line.Contains("av01", StringComparison.OrdinalIgnoreCase) ? "AV1" : line.Contains("vp9", StringComparison.OrdinalIgnoreCase) ? "VP9" : line.Contains("hev1", StringComparison.OrdinalIgnoreCase) || line.Contains("hvc1", StringComparison.OrdinalIgnoreCase) ? "H.265" : line.Contains("avc1", StringComparison.OrdinalIgnoreCase) ? "H.264" : string.Empty;
            // A line mentioning neither "video only" nor "audio only" counts as video+audio.
            var media = line.IndexOf("video only", StringComparison.OrdinalIgnoreCase)>=0 ? "video-only" : (line.IndexOf("audio only", StringComparison.OrdinalIgnoreCase)>=0 ? "audio-only" : "video+audio");
            long? br = null; var brM = Regex.Match(line, @"\b(\d{3,6})k\b"); if (brM.Success && long.TryParse(brM.Groups[1].Value, out var kbps)) br = kbps;
            list.Add(new StreamOption { Id=id, Resolution=res, Fps=fps, Codec=codec, MediaType=media, Ext=ext, BitrateKbps=br, ApproxBitrate= br!=null? $"{br} kbps":"" });
        }
        return list;
    }
    /// <summary>
    /// "unknown" and null both yield 0, so such rows sort after every parsed height.
    /// </summary>
    private static int ResToInt(string? res) { if (string.IsNullOrWhiteSpace(res)) return 0; return int.TryParse(res.Trim().ToLowerInvariant().Replace("p",""), out var p)?p:0; }
    private static int CodecRank(string? c) => c switch { "AV1"=>0,"VP9"=>1,"H.265"=>2,"H.264"=>3,_=>9 };
    private static int SafeInt(string s)=>int.TryParse(s,out var x)?x:0;
    /// <summary>
    /// Backslashes are counted and emitted only once the next character is known: before a quote
    /// they are doubled plus one, and at the end they are doubled before the closing quote, so a\"b
    /// becomes "a\\\"b". Null gives an empty quoted argument.
    /// </summary>
    private static string Q(string? s) {
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (var c in s ?? "") {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { sb.Append('\\', slashes * 2 + 1).Append('"'); }
            else { sb.Append('\\', slashes).Append(c); }
            slashes = 0;
        }
        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }
}
