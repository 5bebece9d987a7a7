/*
 * A named tab of entries; Load gives each tab an Id, a non-blank Name and a non-null Entries list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MicSoundboard;

internal sealed class SoundTab
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public List<SoundEntry> Entries { get; set; } = new();
    public Hotkey? Hotkey { get; set; }
    public string? CueFile { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
