namespace IxriTro.Displays;

/// <summary>One of this PC's monitors, with its bounds in virtual-desktop pixels.</summary>
public sealed class DisplayInfo
{
    /// <summary>The monitor's device name, such as \\.\DISPLAY1.</summary>
    public string Id { get; init; } = string.Empty;
    public bool IsPrimary { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}
