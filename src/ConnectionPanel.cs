using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxriTro.Signaling;

namespace IxriTro;

/// <summary>
/// Ixreto Remote's own connection panel.
///
/// A round tab sits on the right edge of the work area, clear of the
/// taskbar. It can be dragged, and its position is remembered. A click
/// slides out the panel, which shows who is on the line and an End
/// button for each connection. For incoming connections it also lets
/// the user lock mouse and keyboard control and the display switcher.
/// </summary>
public sealed class ConnectionPanel : Window
{
    /// <summary>
    /// The tab's diameter. The 23 corner radius on the tab is half of this, which keeps the tab
    /// round.
    /// </summary>
    private const double IconSize = 46;
    /// <summary>
    /// Width and Height of the window, not of the tab alone: collapsed the window is TabWidth
    /// square, expanded it is 354 by 380 (TabWidth plus PanelWidth wide).
    /// </summary>
    private const double TabWidth = 54, PanelWidth = 300, PanelHeight = 380;

    private readonly Border _tab, _panel, _badge;
    private readonly TextBlock _badgeText;
    private readonly StackPanel _list = new();
    private bool _expanded;
    /// <summary>
    /// Incoming count seen by the previous UpdateConnections. A rise over it is what auto-expands
    /// the panel, so a panel the user has collapsed stays collapsed until a new incoming connection
    /// appears.
    /// </summary>
    private int _lastIncoming;

    // User drag, in DIPs. These survive Reposition(): once the user has
    // placed the tip, we stop auto-snapping it back to the right edge.
    private double? _userLeft, _userTop;
    /// <summary>
    /// _movedFarEnough stays false until the cursor has moved DragThreshold DIPs, and mouse-up
    /// reads it to choose between saving a position and toggling.
    /// </summary>
    private bool _dragging, _movedFarEnough;
    /// <summary>
    /// Cursor position relative to the window's top-left corner at mouse-down, in DIPs, so the
    /// window follows the cursor without jumping to it.
    /// </summary>
    private Point _grabOffset;
    private const double DragThreshold = 4;

    private static string PositionFile =>
        Path.Combine(AgentEnvironment.RoamingDir, "panel-position.txt");

    internal static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x18, 0xE1, 0xD2));
    internal static readonly Brush PanelBg = new SolidColorBrush(Color.FromRgb(0x0D, 0x11, 0x17));
    private static readonly Brush RowBg = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x22));
    private static readonly Brush Danger = new SolidColorBrush(Color.FromRgb(0xF8, 0x51, 0x49));
    internal static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
    internal static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(0x7D, 0x85, 0x90));

    /// <summary>Fired when the user asks to end a connection.</summary>
    public event Action<string>? EndRequested;

    /// <summary>Fired when the operator flips control for one connection.</summary>
    public event Action<string, bool>? ControlAllowedChanged;

    /// <summary>Fired when the operator locks or unlocks the viewer's display switcher.</summary>
    public event Action<string, bool>? DisplaySwitchAllowedChanged;

    public ConnectionPanel()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;     // never steals focus from the remote app

        Width = TabWidth;
        Height = PanelHeight;

        _panel = BuildPanel();

        var logo = new System.Windows.Controls.Image { Width = 28.52, Height = 28.52, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        try { logo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/logo.png")); } catch { }

        _badgeText = new TextBlock { Text = "", Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _badge = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Danger, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -2, -2, 0),
            Visibility = Visibility.Hidden, Child = _badgeText,
        };

        var iconPanel = new Grid { Width = IconSize, Height = IconSize };
        iconPanel.Children.Add(logo);
        iconPanel.Children.Add(_badge);

        _tab = new Border
        {
            Width = IconSize, Height = IconSize, CornerRadius = new CornerRadius(23),
            Background = new SolidColorBrush(Colors.White), BorderBrush = Accent, BorderThickness = new Thickness(2),
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
            ToolTip = "Remote connections",
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.4 },
            Child = iconPanel,
        };
        _tab.MouseLeftButtonDown += Tab_MouseLeftButtonDown;
        _tab.MouseMove += Tab_MouseMove;
        _tab.MouseLeftButtonUp += Tab_MouseLeftButtonUp;
        _tab.ToolTip = "Remote connections — drag to move";

        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        _panel.Visibility = Visibility.Collapsed;
        stack.Children.Add(_panel);
        stack.Children.Add(_tab);
        Content = stack;

        // Loaded before the first Reposition, so a saved position wins over the default right-edge
        // snap from the start.
        LoadPosition();
        Visibility = Visibility.Hidden;
        Loaded += (_, __) => Reposition();
    }

    private Border BuildPanel()
    {
        var title = new TextBlock
        {
            Text = "Remote connections", Foreground = TextBrush,
            FontWeight = FontWeights.Bold, FontSize = 14,
            Margin = new Thickness(14, 12, 14, 8),
        };
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list, Margin = new Thickness(6, 0, 6, 10) };

        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(title, Dock.Top);
        dock.Children.Add(title);
        dock.Children.Add(scroll);

        return new Border
        {
            Width = PanelWidth,
            Background = PanelBg,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x30, 0x36, 0x3D)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10, 0, 0, 10),
            Child = dock,
        };
    }

    private void Reposition()
    {
        try
        {
            var area = SystemParameters.WorkArea;   // excludes the taskbar
            Width = _expanded ? TabWidth + PanelWidth : TabWidth;
            Height = _expanded ? PanelHeight : TabWidth;
            // Default: flush with the right edge of the work area. With Width 54 and a work area
            // ending at 1920, Left is 1866.
            double left = _userLeft ?? (area.Right - Width);
            // Default: centred vertically. Max(0, ...) keeps the window at the top when the work
            // area is shorter than the window.
            double top = _userTop ?? (area.Top + Math.Max(0, (area.Height - Height) / 2));
            // The Max keeps high no lower than low, so Clamp still gives area.Left when the window
            // is wider than the work area. A saved position from a larger or different screen is
            // pulled back inside here.
            Left = Clamp(left, area.Left, Math.Max(area.Left, area.Right - Width));
            Top = Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - Height));
        }
        catch { }
    }

    private static double Clamp(double value, double low, double high) =>
        value < low ? low : value > high ? high : value;

    // ---------------------------------------------------------------- drag

    /// <summary>The cursor in DIPs. PointToScreen returns physical pixels,
    /// while Left and Top are in DIPs, so the point is scaled down by the
    /// display's DPI before the two are compared.</summary>
    private Point CursorInDips(System.Windows.Input.MouseEventArgs e)
    {
        // The window's own DPI is used, so the result is correct for the monitor the window is on
        // at that moment.
        var dpi = VisualTreeHelper.GetDpi(this);
        var screen = PointToScreen(e.GetPosition(this));
        return new Point(screen.X / dpi.DpiScaleX, screen.Y / dpi.DpiScaleY);
    }

    private void Tab_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _dragging = true;
        _movedFarEnough = false;
        var cursor = CursorInDips(e);
        // Left and Top are in DIPs, so the cursor has to be in DIPs too, or the offset is wrong on
        // scaled displays.
        _grabOffset = new Point(cursor.X - Left, cursor.Y - Top);
        // Capture keeps MouseMove and MouseLeftButtonUp coming to the tab while the cursor is
        // outside it during a fast drag.
        _tab.CaptureMouse();
    }

    private void Tab_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging) return;
        var cursor = CursorInDips(e);
        double nextLeft = cursor.X - _grabOffset.X;
        double nextTop = cursor.Y - _grabOffset.Y;

        if (!_movedFarEnough)
        {
            // Ignore jitter, otherwise a simple click becomes a tiny drag
            // and never toggles the panel.
            if (Math.Abs(nextLeft - Left) + Math.Abs(nextTop - Top) < DragThreshold) return;
            _movedFarEnough = true;
        }

        // Once set, these override the default position in every later Reposition, including
        // expand and collapse, until the process ends. SavePosition then keeps the position across
        // restarts.
        _userLeft = nextLeft;
        _userTop = nextTop;
        Reposition();
    }

    private void Tab_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            _tab.ReleaseMouseCapture();
        }

        // A press that never passed the threshold counts as a click, and the window has not moved.
        if (_movedFarEnough) SavePosition();
        else Toggle();   // a click still just toggles the panel
    }

    private void SavePosition()
    {
        try
        {
            Directory.CreateDirectory(AgentEnvironment.RoamingDir);
            // Invariant culture on both sides, so a comma decimal separator cannot split the "x,y"
            // text into more than two parts.
            File.WriteAllText(PositionFile, $"{Left.ToString(CultureInfo.InvariantCulture)},{Top.ToString(CultureInfo.InvariantCulture)}");
        }
        catch (Exception ex) { AgentLog.Write("[Panel] Could not save position: " + ex.Message); }
    }

    private void LoadPosition()
    {
        try
        {
            if (!File.Exists(PositionFile)) return;
            var parts = File.ReadAllText(PositionFile).Split(',');
            // Any file that is not exactly two invariant-culture numbers is ignored, and the
            // default position is used.
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                _userLeft = x;
                _userTop = y;
            }
        }
        catch { }
    }

    private void Toggle()
    {
        _expanded = !_expanded;
        _panel.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
        Reposition();
    }

    /// <summary>
    /// Unlike Toggle, this is idempotent, so repeated updates do not flip the panel back and forth.
    /// </summary>
    private void SetExpanded(bool expanded)
    {
        if (_expanded == expanded) return;
        _expanded = expanded;
        _panel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        Reposition();
    }

    public void UpdateConnections(IReadOnlyList<ConnectionInfo> connections)
    {
        try
        {
            // A null list is handled as empty, which hides the window.
            connections ??= Array.Empty<ConnectionInfo>();

            // Rows are rebuilt from scratch on every update, so each button's captured state
            // always matches the latest ConnectionInfo.
            _list.Children.Clear();
            foreach (var c in connections) _list.Children.Add(BuildRow(c));

            // A bigger incoming count than last time = a client just asked.
            int incoming = connections.Count(c => c.IsIncoming);

            // The badge counts all connections, outgoing ones included.
            _badgeText.Text = connections.Count.ToString();
            _badge.Visibility = connections.Count > 0 ? Visibility.Visible : Visibility.Hidden;

            if (connections.Count == 0)
            {
                Visibility = Visibility.Hidden;
                // Collapsing here means the next connection starts from the tab, unless it is
                // incoming, which expands the panel again.
                SetExpanded(false);
            }
            else
            {
                // Show it and keep it above other windows.
                Visibility = Visibility.Visible;
                // Set again on each update to put the panel back above windows that have gone
                // topmost since it was shown.
                Topmost = true;
                if (incoming > _lastIncoming) SetExpanded(true);
                else Reposition();
            }
            // Also updated when the list becomes empty, so a later incoming connection counts as
            // new.
            _lastIncoming = incoming;
        }
        catch (Exception ex)
        {
            AgentLog.Write("[Panel] update failed: " + ex.Message);
        }
    }

    private Border BuildRow(ConnectionInfo c)
    {
        var label = new TextBlock
        {
            Text = c.Line, Foreground = c.IsIncoming ? Accent : TextBrush,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5,
        };
        var who = new TextBlock
        {
            Text = c.IsIncoming
                ? (c.ControlAllowed
                    ? "Using your mouse and keyboard"
                    : "Viewing only — control is locked")
                : "You started this",
            Foreground = MutedBrush, FontSize = 10.5,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var text = new StackPanel { Children = { label, who }, Margin = new Thickness(2, 0, 8, 0) };

        // Copied into a local so the click handlers raise the id this row was built for.
        var id = c.Id;
        var end = new Button
        {
            Content = "End", Foreground = Brushes.White, Background = Danger,
            BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4),
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
        };
        end.Click += (_, __) =>
        {
            try { EndRequested?.Invoke(id); } catch { }
        };

        // Only a session someone is viewing has control to lock.
        Button? access = null;
        if (c.IsIncoming)
        {
            // Captured at build time. The click requests the opposite state, and the row shows the
            // new state only after the next UpdateConnections.
            bool allowed = c.ControlAllowed;
            access = new Button
            {
                Content = allowed ? "Lock control" : "Allow control",
                ToolTip = allowed
                    ? "Stop them using your mouse and keyboard. They keep seeing your screen."
                    : "Let them use your mouse and keyboard again.",
                Foreground = allowed ? TextBrush : Brushes.White,
                Background = allowed ? RowBg : Accent,
                BorderThickness = new Thickness(allowed ? 1 : 0),
                BorderBrush = MutedBrush,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            };
            access.Click += (_, __) =>
            {
                try { ControlAllowedChanged?.Invoke(id, !allowed); } catch { }
            };
        }

        // The viewer's switcher between screens. Only when there is more
        // than one screen to switch between, or the button would be dead
        // weight.
        Button? displayAccess = null;
        if (c.IsIncoming && c.DisplayCount > 1)
        {
            // Like allowed above: the click requests the opposite of the state captured when the
            // row was built.
            bool canSwitch = c.DisplaySwitchAllowed;
            displayAccess = new Button
            {
                Content = canSwitch ? "Lock display" : "Unlock display",
                ToolTip = canSwitch
                    ? "Keep them on this screen. They cannot switch to your other monitor."
                    : "Let them choose which of your screens to watch again.",
                Foreground = canSwitch ? TextBrush : Brushes.White,
                Background = canSwitch ? RowBg : Accent,
                BorderThickness = new Thickness(canSwitch ? 1 : 0),
                BorderBrush = MutedBrush,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            displayAccess.Click += (_, __) =>
            {
                try { DisplaySwitchAllowedChanged?.Invoke(id, !canSwitch); } catch { }
            };
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 0);
        Grid.SetColumn(end, 1);
        grid.Children.Add(text);
        grid.Children.Add(end);

        var stack = new StackPanel();
        stack.Children.Add(grid);

        // Each screen as a small picture, with the one being watched lit
        // up. When display switching is locked the watched one shows a
        // lock, because the viewer cannot move away from it.
        if (c.IsIncoming && c.DisplayCount > 0)
        {
            var screens = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 8, 0, 0),
            };
            // Numbers run 1 to DisplayCount, so ActiveDisplayNumber is expected to be 1-based. If
            // it is outside that range, no tile is lit.
            for (int n = 1; n <= c.DisplayCount; n++)
                screens.Children.Add(BuildDisplayTile(
                    n,
                    active: n == c.ActiveDisplayNumber,
                    locked: !c.DisplaySwitchAllowed));
            stack.Children.Add(screens);
        }

        if (access != null || displayAccess != null)
        {
            var controlRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
            };
            if (access != null) controlRow.Children.Add(access);
            if (displayAccess != null) controlRow.Children.Add(displayAccess);
            stack.Children.Add(controlRow);
        }

        return new Border
        {
            Background = RowBg, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(6, 4, 6, 4),
            Child = stack,
        };
    }

    /// <summary>One monitor, drawn as a small screen with its number
    /// under it - the way the OS Settings app identifies them. The
    /// screen being watched is filled in Accent and everything else is
    /// left bare; when display switching is locked the watched screen
    /// shows a lock instead of its number.</summary>
    private UIElement BuildDisplayTile(int number, bool active, bool locked)
    {
        // The lock replaces the number only on the watched screen. Other screens keep their
        // numbers when switching is locked.
        var numeral = new TextBlock
        {
            Text = active && locked
                ? "🔒"
                : number.ToString(CultureInfo.InvariantCulture),
            Foreground = active ? Brushes.Black : MutedBrush,
            FontSize = active && locked ? 10 : 11,
            FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var screen = new Border
        {
            Width = 32, Height = 21, CornerRadius = new CornerRadius(3),
            Background = active ? Accent : PanelBg,
            BorderBrush = active ? Accent : MutedBrush,
            BorderThickness = new Thickness(1),
            Child = numeral,
        };

        // The little stand under a screen, as the OS Settings app draws it.
        var stand = new Border
        {
            Width = 11, Height = 3,
            Background = active ? Accent : MutedBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
        };

        return new StackPanel
        {
            Margin = new Thickness(0, 0, 7, 0),
            Children = { screen, stand },
            // Say it plainly - an operator who only sees a grey 2 has no
            // way to tell "active" from "switching blocked".
            ToolTip = !active
                ? $"Display {number} — not being watched"
                : locked
                    ? $"Display {number} — being watched, and they cannot switch away"
                    : $"Display {number} — being watched",
        };
    }
}
