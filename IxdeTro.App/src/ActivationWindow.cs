/*
 * A modal dialog that collects a license key and activates it through LicenseClient. The
 * constructor pre-fills the saved key, and on load a key found on the clipboard fills an empty
 * box. Activate awaits the client with both buttons disabled. On success it stores the result and
 * closes with a true dialog result; on failure it shows the message, while Quit closes with false.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using IxdeTro.Core.Licensing;

namespace IxdeTro.App;

/// <summary>Asks for a license key: paste a key → Activate; quitting closes the dialog
/// with a negative result.</summary>
public partial class ActivationWindow : Window
{
    private readonly LicenseClient _client;
    /// <summary>
    /// True only while ActivateAsync is awaited, so typing then doesn't hide the "Activating…"
    /// status.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set only on success, before DialogResult closes the window, so callers read it after
    /// ShowDialog returns true.
    /// </summary>
    public LicenseResult? Result { get; private set; }

    public ActivationWindow(LicenseClient client, string? reason)
    {
        InitializeComponent();
        _client = client;

        if (!string.IsNullOrWhiteSpace(reason)) ReasonText.Text = reason;
        KeyBox.Text = client.SavedKey ?? "";

        Loaded += (_, _) =>
        {
            KeyBox.Focus();
            KeyBox.SelectAll();
            // A key on the clipboard is nearly always the one you want — pre-fill it.
            if (string.IsNullOrEmpty(KeyBox.Text)) TryPasteKeyFromClipboard();
        };
    }

    /// <summary>Finds a FLUX-XXXX-XXXX-XXXX-XXXX key anywhere in the text on the clipboard.</summary>
    private void TryPasteKeyFromClipboard()
    {
        // Any clipboard or regex exception is swallowed, leaving the box as it was.
        try
        {
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            // The first match anywhere in the text wins, in any case, and is then upper-cased.
            var m = Regex.Match(text, @"FLUX-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}",
                RegexOptions.IgnoreCase);
            if (m.Success) KeyBox.Text = m.Value.ToUpperInvariant();
        }
        catch { }
    }

    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_busy) StatusText.Visibility = Visibility.Collapsed;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        // Only a length guard: "FLUX-AB" (7 characters) is rejected without a request, while any
        // 10 or more characters are sent.
        if (key.Length < 10)
        {
            Show("Paste the license key from your account page (FLUX-XXXX-XXXX-XXXX-XXXX).", "DangerBrush");
            return;
        }

        _busy = true;
        ActivateButton.IsEnabled = QuitButton.IsEnabled = false;
        Show("Activating…", "MutedBrush");

        var r = await _client.ActivateAsync(key);

        _busy = false;
        ActivateButton.IsEnabled = QuitButton.IsEnabled = true;

        if (r.Ok)
        {
            Result = r;
            DialogResult = true; // closes the window
        }
        else
        {
            // A seat-limit failure gets the warning colour; every other failure gets the danger
            // colour.
            var brush = r.Problem == LicenseProblem.SeatLimit ? "WarningBrush" : "DangerBrush";
            Show(r.Message, brush);
        }
    }

    private void Show(string text, string brushKey)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        StatusText.Visibility = Visibility.Visible;
    }

    private void GetLicense_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(ServerConfig.SignupUrl) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "IxdeTro"); }
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
