namespace MicSoundboard;

/// <summary>An audio endpoint in a combo box; a null Id is the "none" entry.</summary>
internal sealed record DeviceItem(string? Id, string Name)
{
    public override string ToString() => Name;
}
