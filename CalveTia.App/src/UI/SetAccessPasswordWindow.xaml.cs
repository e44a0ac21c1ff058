using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.UI;

[SupportedOSPlatform("windows")]
public partial class SetAccessPasswordWindow : Window
{
    private readonly AppState _state;
    private bool _installing;

    public SetAccessPasswordWindow(AppState state)
    {
        InitializeComponent();
        _state = state;
        // Kept open while installing, so the outcome has a window to land in.
        Closing += (_, e) => e.Cancel = _installing;
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        var password = PasswordBox.Password;
        // The same minimum as ChangePasswordRequest's new password.
        if (password.Length < 8)
        {
            ShowMessage(Strings.SetAccessPassword_TooShort, "RedBrush");
            return;
        }
        if (password != ConfirmBox.Password)
        {
            ShowMessage(Strings.SetAccessPassword_Mismatch, "RedBrush");
            return;
        }

        ShowMessage(Strings.SetAccessPassword_Installing, "TextMutedBrush");
        _installing = true;
        ButtonsPanel.IsEnabled = false;
        var (success, message) = await _state.InstallAsServiceAsync(password, CancellationToken.None);
        _installing = false;
        ButtonsPanel.IsEnabled = true;
        ShowMessage(message, success ? "GreenBrush" : "RedBrush");
        if (success)
            DialogResult = true;
    }

    private void ShowMessage(string text, string brushKey)
    {
        MessageText.Text = text;
        MessageText.Foreground = (Brush)FindResource(brushKey);
        MessageText.Visibility = Visibility.Visible;
    }
}
