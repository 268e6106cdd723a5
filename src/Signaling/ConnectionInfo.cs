/*
 * Holds one connection's state; Role decides direction, and only the exact value "viewed" makes it
 * incoming.
 */
namespace IxriTro.Signaling;

public sealed class ConnectionInfo
{
    public string Id { get; set; } = string.Empty;
    public string Role { get; set; } = "viewing"; // viewing | viewed
    public string OtherName { get; set; } = "Someone";
    public string Status { get; set; } = string.Empty;
    public bool ControlAllowed { get; set; } = true;
    public bool DisplaySwitchAllowed { get; set; } = true;
    public int ActiveDisplayNumber { get; set; }
    public int DisplayCount { get; set; }

    public bool IsIncoming => Role == "viewed";

    /// <summary>
    /// An incoming line is just the other name; with OtherName left at its default, an outgoing one
    /// reads "You are viewing Someone".
    /// </summary>
    public string Line => IsIncoming ? OtherName : $"You are viewing {OtherName}";
}
