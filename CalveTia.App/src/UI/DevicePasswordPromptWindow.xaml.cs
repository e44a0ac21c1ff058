/*
 * Asks the server for a password challenge on a remote device code, counts down the challenge's
 * lifetime, and submits the typed password. RequestChallengeAsync runs on Loaded, on Retry and
 * after a successful license activation. It hides every optional panel, then either routes the
 * error through HandleConnectFailure or shows the form and starts a one-second timer. OnTick
 * counts down and expires the form locally at zero unless a submission is in flight. On success a
 * viewer window opens with the connect response and this window closes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CalveTia.App.Viewer;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.UI;

public partial class DevicePasswordPromptWindow : Window
{
    private readonly AppState _state;
    private readonly string _deviceCode;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so OnTick can update controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Comes from the latest challenge and is replaced on every retry.
    /// </summary>
    private Guid _verificationId;
    private int _remainingSeconds;
    /// <summary>
    /// True from the start of a submission until the server answers; it blocks double submits and
    /// stops time-up from hiding the form mid-request.
    /// </summary>
    private bool _submitting;

    public DevicePasswordPromptWindow(AppState state, string deviceCode)
    {
        InitializeComponent();
        _state = state;
        _deviceCode = deviceCode;
        _timer.Tick += (_, _) => OnTick();
        // The challenge is requested only once the window has loaded and its controls exist.
        Loaded += async (_, _) => await RequestChallengeAsync();
        // Stops ticks from continuing after the window is gone.
        Closed += (_, _) => _timer.Stop();
    }

    private async Task RequestChallengeAsync()
    {
        // Every optional panel is hidden so a retry starts from the same layout as the first
        // attempt.
        ErrorText.Visibility = Visibility.Collapsed;
        FormPanel.Visibility = Visibility.Collapsed;
        ActivationOfferPanel.Visibility = Visibility.Collapsed;
        BuyLicenseLinkButton.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        ConnectButton.Visibility = Visibility.Collapsed;
        TitleText.Text = Strings.DevicePasswordPrompt_Connecting;

        // CancellationToken.None: closing the window does not cancel the request.
        var result = await _state.ConnectWithDevicePasswordAsync(_deviceCode, CancellationToken.None);
        if (!result.Success)
        {
            HandleConnectFailure(result.ErrorCode, result.ErrorMessage);
            return;
        }

        _verificationId = result.Value!.VerificationId;
        // The bar starts full at the server's lifetime, e.g. 60 gives maximum 60 and value 60, and
        // loses one per tick.
        _remainingSeconds = result.Value.ExpiresInSeconds;
        TitleText.Text = result.Value.DeviceName;
        CountdownBar.Maximum = _remainingSeconds;
        CountdownBar.Value = _remainingSeconds;
        FormPanel.Visibility = Visibility.Visible;
        ConnectButton.Visibility = Visibility.Visible;
        PasswordBox.Clear();
        PasswordBox.Focus();
        UpdateCountdownText();
        // The timer starts only after a successful challenge; on failure it stays stopped.
        _timer.Start();
    }

    private void OnTick()
    {
        _remainingSeconds--;
        // Clamped because a challenge with zero seconds goes to -1 on the first tick.
        CountdownBar.Value = Math.Max(0, _remainingSeconds);
        UpdateCountdownText();
        if (_remainingSeconds <= 0)
        {
            _timer.Stop();
            // While a submission is pending, its result decides what is shown instead of the
            // expiry message.
            if (!_submitting)
                ExpireLocally();
        }
    }

    private void UpdateCountdownText()
    {
        CountdownText.Text = _remainingSeconds > 0
            ? string.Format(Strings.DevicePasswordPrompt_CountdownSeconds, _remainingSeconds)
            : Strings.DevicePasswordPrompt_TimeUp;
        // The bar turns red at 10 seconds or less; both brush keys must exist as resources, or
        // FindResource throws.
        CountdownBar.Foreground = (System.Windows.Media.Brush)FindResource(_remainingSeconds <= 10 ? "RedBrush" : "GreenBrush");
    }

    private void ExpireLocally()
    {
        FormPanel.Visibility = Visibility.Collapsed;
        ConnectButton.Visibility = Visibility.Collapsed;
        ShowError(Strings.DevicePasswordPrompt_Expired);
        RetryButton.Visibility = Visibility.Visible;
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        // Enter reuses the click handler, including all of its guards.
        if (e.Key == Key.Enter)
            OnConnectClick(sender, e);
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // Enter and Click share this path. Submitting is ignored while a submission is in flight,
        // once time is up or when the box is empty.
        if (_submitting || _remainingSeconds <= 0 || PasswordBox.Password.Length == 0)
            return;

        _submitting = true;
        // The timer is not restarted after a failed submit; Retry fetches a new challenge instead.
        _timer.Stop();
        ConnectButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;

        // Captured before the await so the request uses the values from this moment.
        var verificationId = _verificationId;
        var password = PasswordBox.Password;
        var result = await _state.SubmitDevicePasswordAsync(verificationId, password, CancellationToken.None);
        _submitting = false;

        // Any failure drops the current challenge; the user must retry, which requests a new one.
        if (!result.Success)
        {
            FormPanel.Visibility = Visibility.Collapsed;
            ConnectButton.Visibility = Visibility.Collapsed;
            ShowError(result.ErrorMessage ?? Strings.DevicePasswordPrompt_ConnectFailedGeneric);
            RetryButton.Visibility = Visibility.Visible;
            // Re-enabled so the button works again once a retry shows it.
            ConnectButton.IsEnabled = true;
            return;
        }

        // The viewer gets the server's WebSocket base from settings and the connect response.
        new ViewerWindow(_state.Settings.ServerWsBase, result.Value!).Show();
        Close();
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await RequestChallengeAsync();

    private void HandleConnectFailure(string errorCode, string? errorMessage)
    {
        // Idle license offers activation; license_required shows the buy link without Retry;
        // no_account_linked shows only the message; any other code offers Retry.
        switch (errorCode)
        {
            case "idle_license_available":
                ActivationOfferText.Text = errorMessage ?? Strings.DevicePasswordPrompt_ConnectFailedGeneric;
                ActivationOfferPanel.Visibility = Visibility.Visible;
                break;
            case "license_required":
                ShowError(errorMessage ?? Strings.DevicePasswordPrompt_ConnectFailedGeneric);
                BuyLicenseLinkButton.Visibility = Visibility.Visible;
                break;
            case "no_account_linked":
                ShowError(errorMessage ?? Strings.DevicePasswordPrompt_ConnectFailedGeneric);
                break;
            default:
                ShowError(errorMessage ?? Strings.DevicePasswordPrompt_ConnectFailedGeneric);
                RetryButton.Visibility = Visibility.Visible;
                break;
        }
    }

    private async void OnActivateYesClick(object sender, RoutedEventArgs e)
    {
        ActivateYesButton.IsEnabled = false;
        ActivateNoButton.IsEnabled = false;
        try
        {
            var result = await _state.ActivateIdleLicenseAsync(CancellationToken.None);
            // Both Success and Activated must be true; a fresh challenge is then requested, since
            // the earlier one failed.
            if (result.Success && result.Value!.Activated)
            {
                ActivationOfferPanel.Visibility = Visibility.Collapsed;
                await RequestChallengeAsync();
                return;
            }

            ActivationOfferPanel.Visibility = Visibility.Collapsed;
            // A call that succeeded but did not activate has no error message, so the generic text
            // is shown.
            ShowError(result.ErrorMessage ?? Strings.DevicePasswordPrompt_ConnectFailedGeneric);
            RetryButton.Visibility = Visibility.Visible;
        }
        finally
        {
            // Re-enabled in finally so the buttons work again even if the call throws.
            ActivateYesButton.IsEnabled = true;
            ActivateNoButton.IsEnabled = true;
        }
    }

    private void OnActivateNoClick(object sender, RoutedEventArgs e)
    {
        ActivationOfferPanel.Visibility = Visibility.Collapsed;
        ShowError(Strings.DevicePasswordPrompt_ActivationDeclinedMessage);
        // Declining leads only to the buy link, with no Retry.
        BuyLicenseLinkButton.Visibility = Visibility.Visible;
    }

    private void OnBuyLicenseLinkClick(object sender, RoutedEventArgs e) => MainWindow.OpenUrl("https://vendor.example/pricing");

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closing raises Closed, which stops the countdown timer.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
