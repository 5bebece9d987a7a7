/*
 * The defaults here fill any key a saved entry lacks, and Load attaches a fresh instance to live
 * and record entries that have none.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MicSoundboard;

/// <summary>Per-entry CASSIE cue format. Extra preserves unknown keys.</summary>
internal sealed class CassieSettings
{
    public string? Ckpt { get; set; }
    public string Voice { get; set; } = "cassie_dry";
    public string Filter { get; set; } = "none";
    public int Fx { get; set; } = 100;
    public bool InGame { get; set; }
    public List<string> Prefixes { get; set; } = new();
    public double PrefixDb { get; set; } = -7;
    public double? Pace { get; set; }
    public int Seed { get; set; } = 1;
    public string Preset { get; set; } = "none";
    public bool Quick { get; set; }
    public string? Character { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Copy with its own prefix list.</summary>
    public CassieSettings Clone()
    {
        var c = (CassieSettings)MemberwiseClone();
        // MemberwiseClone would share the list, so Prefixes gets a new one (empty if it was null);
        // Extra stays shared with the original.
        c.Prefixes = Prefixes is null ? new() : new List<string>(Prefixes);
        return c;
    }
}
