using System;
using System.Windows;

namespace IxriTro;

/// <summary>
/// The attended-access prompt: asks the person at this computer whether
/// the requester may view and control it. Closing the window without a
/// click counts as a rejection.
/// </summary>
public partial class ConsentWindow : Window
{
    /// <summary>
    /// Makes the first outcome final: after a button click or Dismiss, the Closed handler does
    /// nothing, so Decided is raised at most once.
    /// </summary>
    private bool _decided;
    public event Action<bool>? Decided;

    public ConsentWindow(string? requesterName)
    {
        InitializeComponent();
        TxtTitle.Text = (string.IsNullOrWhiteSpace(requesterName) ? "A colleague" : requesterName)
                        + " wants to view and control this computer";

        Loaded += (s, e) => System.Media.SystemSounds.Exclamation.Play();
        // Close() from the buttons also raises Closed. The _decided guard stops that second Decide
        // from raising a rejection.
        Closed += (s, e) => Decide(false);   // closed without a click: presence-reject
    }

    /// <summary>
    /// Decide comes before Close, so the accept is recorded before Closed can raise a reject.
    /// </summary>
    private void BtnAccept_Click(object sender, RoutedEventArgs e) { Decide(true); Close(); }
    private void BtnReject_Click(object sender, RoutedEventArgs e) { Decide(false); Close(); }

    private void Decide(bool accept)
    {
        if (_decided) return;
        _decided = true;
        Decided?.Invoke(accept);
    }

    /// <summary>Superseded or timed out: close without deciding.</summary>
    public void Dismiss() { _decided = true; Close(); }
}
