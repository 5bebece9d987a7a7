/*
 * One board entry, either a sound file or a CASSIE cue of another kind, with its own volume,
 * hotkey and MuteMic flag; Load fills in a missing Id, Name and Cassie.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MicSoundboard;

internal sealed class SoundEntry
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? FileName { get; set; }
    public int Volume { get; set; } = 100;
    public bool MuteMic { get; set; } = true;
    public Hotkey? Hotkey { get; set; }
    /// <summary>"sound" (file), "live", "record" or "playlast"; null counts as "sound".</summary>
    public string? Kind { get; set; }
    public CassieSettings? Cassie { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public const string KindSound = "sound", KindLive = "live", KindRecord = "record",
                        KindPlayLast = "playlast";

    [JsonIgnore] public bool IsSound => Kind is null or KindSound;

    /// <summary>Copy with its own CASSIE settings.</summary>
    public SoundEntry Clone()
    {
        var c = (SoundEntry)MemberwiseClone();
        // Cassie is deep-copied, but Extra is still shared with the original.
        c.Cassie = Cassie?.Clone();
        return c;
    }
}
