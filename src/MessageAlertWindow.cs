// PLACEHOLDER (issue 7): replaced by the real implementation.
using System.Windows;

namespace IxriTro;

public sealed class MessageAlertWindow : Window
{
    public static void Notify(string? senderName, string? roomId, string? messageId) => throw new NotImplementedException();
    public static void RoomRead(string? roomId) => throw new NotImplementedException();
    public static void MessageRemoved(string? messageId) => throw new NotImplementedException();
}
