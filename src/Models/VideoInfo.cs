/*
 * Plain data models for a video's format list: VideoInfo pairs a title with StreamOption rows,
 * each row describing one format and building display strings from its own fields, and
 * EncodeProfile holds a codec, extra arguments and a container under a name.
 */
namespace QualityDownloader.Models;

public class VideoInfo {
    public string? Title { get; set; }
    public List<StreamOption> Streams { get; set; } = new();
}

public class StreamOption {
    public string? Id { get; set; }
    public string? Resolution { get; set; }
    public int Fps { get; set; }
    public string? Codec { get; set; }
    public string? MediaType { get; set; }
    public string? Ext { get; set; }
    public long? BitrateKbps { get; set; }
    public string? ApproxBitrate { get; set; }
    /// <summary>
    /// Fps of zero drops the fps part, so 1080p at 60 gives "1080p 60fps · …" but at 0 gives "1080p
    /// · …".
    /// </summary>
    public string Friendly => $"{Resolution}{(Fps>0? $" {Fps}fps":"")} · {Codec} · {Ext} · {MediaType}";
    public string FriendlyShort => Resolution + " · " + (MediaType=="video+audio"?"video+audio":"video-only");
    public override string ToString() => Friendly;
}

public class EncodeProfile {
    public string? Name { get; set; }
    public string? VideoCodec { get; set; }
    public string? ExtraArgs { get; set; }
    public string? Container { get; set; }
    public override string ToString() => Name!;
}
