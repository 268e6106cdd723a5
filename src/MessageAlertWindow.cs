using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxriTro;

/// <summary>
/// A support-chat alert: a small window at the bottom right of the work area saying who wrote
/// from the portal. There is one per room, showing its latest message; a click opens the portal
/// and closes it, and a line read or removed on the portal closes it at once. Like
/// ConnectionPanel it is topmost, out of the taskbar and shown without taking focus from the
/// remote user.
/// </summary>
public sealed class MessageAlertWindow : Window
{
    private const double AlertWidth = 320, AlertHeight = 72, Gap = 8;

    /// <summary>
    /// The open alerts by room id. SignalingClient calls every member on the UI
    /// thread and windows close there too, so this needs no lock.
    /// </summary>
    private static readonly Dictionary<string, MessageAlertWindow> Open = new();

    private readonly string _roomId;
    private readonly TextBlock _title;
    /// <summary>The message the alert shows, so its removal on the portal can close it.</summary>
    private string? _messageId;

    /// <summary>A new message in a room: opens its alert, or makes the open one show this message.</summary>
    public static void Notify(string? senderName, string? roomId, string? messageId)
    {
        try
        {
            // A message without a room still gets its alert, under an empty key.
            var key = roomId ?? string.Empty;
            if (!Open.TryGetValue(key, out var alert))
            {
                alert = new MessageAlertWindow(key);
                Open[key] = alert;
            }
            alert._messageId = messageId;
            alert._title.Text = string.IsNullOrWhiteSpace(senderName) ? "Ixreto Connect" : "New message from " + senderName;
            Restack();
            alert.Show();
            AgentLog.Write("[Chat] New message alert for room " + key);
        }
        catch (Exception ex) { AgentLog.Write("[Chat] Could not show the message alert: " + ex.Message); }
    }

    /// <summary>The room was read on the portal: its alert closes. A null or unknown room does nothing.</summary>
    public static void RoomRead(string? roomId)
    {
        if (roomId != null && Open.TryGetValue(roomId, out var alert)) alert.Close();
    }

    /// <summary>A message was removed on the portal: the alert showing it closes. A null or unknown id does nothing.</summary>
    public static void MessageRemoved(string? messageId)
    {
        if (messageId == null) return;
        Open.Values.FirstOrDefault(a => a._messageId == messageId)?.Close();
    }

    private MessageAlertWindow(string roomId)
    {
        _roomId = roomId;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;     // never steals focus from the remote app
        Width = AlertWidth;
        Height = AlertHeight;

        var logo = new Image { Width = 28, Height = 28, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        try { logo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/logo.png")); } catch { }

        _title = new TextBlock { Foreground = ConnectionPanel.TextBrush, FontWeight = FontWeights.Bold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        var hint = new TextBlock { Text = "Click to open Ixreto Connect", Foreground = ConnectionPanel.MutedBrush, FontSize = 11, Margin = new Thickness(0, 3, 0, 0) };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _title, hint } };

        var body = new Border
        {
            Background = ConnectionPanel.PanelBg, BorderBrush = ConnectionPanel.Accent, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Cursor = Cursors.Hand,
            Child = new DockPanel { Children = { logo, text } },
        };
        // The click activates the alert, as any click on a window does. That is left alone on
        // purpose (no WS_EX_NOACTIVATE): it makes this process the one Windows lets bring the
        // portal's tab to the front, and the alert closes straight after.
        body.MouseLeftButtonUp += (_, __) =>
        {
            App.OpenPortal();
            Close();
        };
        Content = body;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Only this window's own entry goes; a newer alert for the room is left alone.
        if (Open.TryGetValue(_roomId, out var current) && ReferenceEquals(current, this)) Open.Remove(_roomId);
        Restack();
    }

    /// <summary>Stacks the open alerts up from the bottom right of the work area, so none hides another.</summary>
    private static void Restack()
    {
        var area = SystemParameters.WorkArea;   // excludes the taskbar
        var bottom = area.Bottom - Gap;
        foreach (var alert in Open.Values)
        {
            alert.Left = area.Right - AlertWidth - Gap;
            alert.Top = bottom - AlertHeight;
            bottom -= AlertHeight + Gap;
        }
    }
}
