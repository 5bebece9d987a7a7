using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// The option lists the server offers (/api/options): checkpoints, voices, filters, prefixes and
// Celebrimbor's SFX presets, with the default checkpoint of each character.
internal sealed class ServerOptions
{
    internal sealed class Checkpoint
    {
        public string Id, Label, Character;
    }

    public List<Checkpoint> Checkpoints = new();
    public List<string> Voices = new(), Filters = new(), Prefixes = new(), Presets = new();
    public string DefaultCkpt, CelebDefaultCkpt;

    // Null for null or unreadable JSON, or JSON that is not an object.
    public static ServerOptions Parse(string json)
    {
        if (json == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object) return null;
            var o = new ServerOptions
            {
                Voices = Names(e, "voices"),
                Filters = Names(e, "filters"),
                Prefixes = Names(e, "prefixes"),
                Presets = Names(e, "presets"),
                DefaultCkpt = Json.Str(e, "default_ckpt"),
                CelebDefaultCkpt = Json.Str(e, "celeb_default_ckpt"),
            };
            foreach (var c in Json.Items(e, "checkpoints"))
            {
                var id = Json.Str(c, "id");
                if (id == null) continue;
                o.Checkpoints.Add(new Checkpoint { Id = id, Label = Json.Str(c, "label") ?? id, Character = Json.Str(c, "character") });
            }
            return o;
        }
        catch (JsonException) { return null; }
    }

    // A list item is a plain string, or an object whose "id" names it.
    private static List<string> Names(JsonElement e, string name)
        => Json.Items(e, name)
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : Json.Str(x, "id"))
            .Where(x => x != null).ToList();

    public bool IsCeleb(string ckpt) => ckpt != null && Checkpoints.Any(c => c.Id == ckpt && c.Character == "celebrimbor");
}
