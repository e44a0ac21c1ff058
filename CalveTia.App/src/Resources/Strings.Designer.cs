namespace CalveTia.App.Resources;


public static class Strings
{
    private static readonly System.Resources.ResourceManager ResourceManager =
        new System.Resources.ResourceManager("CalveTia.App.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>UI kültürü; null ise <see cref="System.Globalization.CultureInfo.CurrentUICulture"/> kullanılır.</summary>
    public static System.Globalization.CultureInfo? Culture { get; set; }

    public static string AgentSession_CaptureFailedRetry =>
            ResourceManager.GetString("AgentSession_CaptureFailedRetry", Culture) ?? "AgentSession_CaptureFailedRetry";

    public static string AgentSession_Connected =>
            ResourceManager.GetString("AgentSession_Connected", Culture) ?? "AgentSession_Connected";

    public static string ApiClient_EmptyResponse =>
            ResourceManager.GetString("ApiClient_EmptyResponse", Culture) ?? "ApiClient_EmptyResponse";

    public static string ApiClient_NetworkError =>
            ResourceManager.GetString("ApiClient_NetworkError", Culture) ?? "ApiClient_NetworkError";

    public static string ApiClient_ServerError =>
            ResourceManager.GetString("ApiClient_ServerError", Culture) ?? "ApiClient_ServerError";

    public static string ApiClient_Timeout =>
            ResourceManager.GetString("ApiClient_Timeout", Culture) ?? "ApiClient_Timeout";

    public static string AppState_AccessPasswordNotifyFailed =>
            ResourceManager.GetString("AppState_AccessPasswordNotifyFailed", Culture) ?? "AppState_AccessPasswordNotifyFailed";

    public static string AppState_DeviceNotReady =>
            ResourceManager.GetString("AppState_DeviceNotReady", Culture) ?? "AppState_DeviceNotReady";

    public static string AppState_DeviceNotReadyShort =>
            ResourceManager.GetString("AppState_DeviceNotReadyShort", Culture) ?? "AppState_DeviceNotReadyShort";

    public static string AppState_DeviceRegistered =>
            ResourceManager.GetString("AppState_DeviceRegistered", Culture) ?? "AppState_DeviceRegistered";

    public static string AppState_NotLoggedIn =>
            ResourceManager.GetString("AppState_NotLoggedIn", Culture) ?? "AppState_NotLoggedIn";

    public static string AppState_RegisterFailed =>
            ResourceManager.GetString("AppState_RegisterFailed", Culture) ?? "AppState_RegisterFailed";

    public static string AppState_ServiceInstallFailed =>
            ResourceManager.GetString("AppState_ServiceInstallFailed", Culture) ?? "AppState_ServiceInstallFailed";

    public static string AppState_ServiceInstalledLog =>
            ResourceManager.GetString("AppState_ServiceInstalledLog", Culture) ?? "AppState_ServiceInstalledLog";

    public static string AppState_ServiceInstalledMessage =>
            ResourceManager.GetString("AppState_ServiceInstalledMessage", Culture) ?? "AppState_ServiceInstalledMessage";

    public static string AppState_ServiceNotifyFailed =>
            ResourceManager.GetString("AppState_ServiceNotifyFailed", Culture) ?? "AppState_ServiceNotifyFailed";

    public static string App_AlreadyRunning_Message =>
            ResourceManager.GetString("App_AlreadyRunning_Message", Culture) ?? "App_AlreadyRunning_Message";

    public static string App_AlreadyRunning_Title =>
            ResourceManager.GetString("App_AlreadyRunning_Title", Culture) ?? "App_AlreadyRunning_Title";

    public static string ControlChannel_AccessPasswordRotated =>
            ResourceManager.GetString("ControlChannel_AccessPasswordRotated", Culture) ?? "ControlChannel_AccessPasswordRotated";

    public static string ControlChannel_Connected =>
            ResourceManager.GetString("ControlChannel_Connected", Culture) ?? "ControlChannel_Connected";

    public static string ControlChannel_ConnectionError =>
            ResourceManager.GetString("ControlChannel_ConnectionError", Culture) ?? "ControlChannel_ConnectionError";

    public static string ControlChannel_SessionStarting =>
            ResourceManager.GetString("ControlChannel_SessionStarting", Culture) ?? "ControlChannel_SessionStarting";

    public static string DevicePasswordPrompt_ActivateNoButton =>
            ResourceManager.GetString("DevicePasswordPrompt_ActivateNoButton", Culture) ?? "DevicePasswordPrompt_ActivateNoButton";

    public static string DevicePasswordPrompt_ActivateYesButton =>
            ResourceManager.GetString("DevicePasswordPrompt_ActivateYesButton", Culture) ?? "DevicePasswordPrompt_ActivateYesButton";

    public static string DevicePasswordPrompt_ActivationDeclinedMessage =>
            ResourceManager.GetString("DevicePasswordPrompt_ActivationDeclinedMessage", Culture) ?? "DevicePasswordPrompt_ActivationDeclinedMessage";

    public static string DevicePasswordPrompt_BuyLicenseButton =>
            ResourceManager.GetString("DevicePasswordPrompt_BuyLicenseButton", Culture) ?? "DevicePasswordPrompt_BuyLicenseButton";

    public static string DevicePasswordPrompt_CancelButton =>
            ResourceManager.GetString("DevicePasswordPrompt_CancelButton", Culture) ?? "DevicePasswordPrompt_CancelButton";

    public static string DevicePasswordPrompt_ConnectButton =>
            ResourceManager.GetString("DevicePasswordPrompt_ConnectButton", Culture) ?? "DevicePasswordPrompt_ConnectButton";

    public static string DevicePasswordPrompt_ConnectFailedGeneric =>
            ResourceManager.GetString("DevicePasswordPrompt_ConnectFailedGeneric", Culture) ?? "DevicePasswordPrompt_ConnectFailedGeneric";

    public static string DevicePasswordPrompt_Connecting =>
            ResourceManager.GetString("DevicePasswordPrompt_Connecting", Culture) ?? "DevicePasswordPrompt_Connecting";

    public static string DevicePasswordPrompt_CountdownSeconds =>
            ResourceManager.GetString("DevicePasswordPrompt_CountdownSeconds", Culture) ?? "DevicePasswordPrompt_CountdownSeconds";

    public static string DevicePasswordPrompt_Expired =>
            ResourceManager.GetString("DevicePasswordPrompt_Expired", Culture) ?? "DevicePasswordPrompt_Expired";

    public static string DevicePasswordPrompt_PasswordLabel =>
            ResourceManager.GetString("DevicePasswordPrompt_PasswordLabel", Culture) ?? "DevicePasswordPrompt_PasswordLabel";

    public static string DevicePasswordPrompt_RetryButton =>
            ResourceManager.GetString("DevicePasswordPrompt_RetryButton", Culture) ?? "DevicePasswordPrompt_RetryButton";

    public static string DevicePasswordPrompt_TimeUp =>
            ResourceManager.GetString("DevicePasswordPrompt_TimeUp", Culture) ?? "DevicePasswordPrompt_TimeUp";

    public static string DevicePasswordPrompt_Title =>
            ResourceManager.GetString("DevicePasswordPrompt_Title", Culture) ?? "DevicePasswordPrompt_Title";

    public static string MainWindow_AccessPasswordDescription =>
            ResourceManager.GetString("MainWindow_AccessPasswordDescription", Culture) ?? "MainWindow_AccessPasswordDescription";

    public static string MainWindow_AccessPasswordHeading =>
            ResourceManager.GetString("MainWindow_AccessPasswordHeading", Culture) ?? "MainWindow_AccessPasswordHeading";

    public static string MainWindow_AccessPasswordRemoveFailedGeneric =>
            ResourceManager.GetString("MainWindow_AccessPasswordRemoveFailedGeneric", Culture) ?? "MainWindow_AccessPasswordRemoveFailedGeneric";

    public static string MainWindow_AccessPasswordRemoved =>
            ResourceManager.GetString("MainWindow_AccessPasswordRemoved", Culture) ?? "MainWindow_AccessPasswordRemoved";

    public static string MainWindow_BuyLicenseButton =>
            ResourceManager.GetString("MainWindow_BuyLicenseButton", Culture) ?? "MainWindow_BuyLicenseButton";

    public static string MainWindow_ChangeFixedPasswordButton =>
            ResourceManager.GetString("MainWindow_ChangeFixedPasswordButton", Culture) ?? "MainWindow_ChangeFixedPasswordButton";

    public static string MainWindow_ConnectHint =>
            ResourceManager.GetString("MainWindow_ConnectHint", Culture) ?? "MainWindow_ConnectHint";

    public static string MainWindow_ConnectWithPasswordButton =>
            ResourceManager.GetString("MainWindow_ConnectWithPasswordButton", Culture) ?? "MainWindow_ConnectWithPasswordButton";

    public static string MainWindow_ConnectWithPasswordDescription =>
            ResourceManager.GetString("MainWindow_ConnectWithPasswordDescription", Culture) ?? "MainWindow_ConnectWithPasswordDescription";

    public static string MainWindow_ConnectWithPasswordHeading =>
            ResourceManager.GetString("MainWindow_ConnectWithPasswordHeading", Culture) ?? "MainWindow_ConnectWithPasswordHeading";

    public static string MainWindow_CopyAccessPasswordButton =>
            ResourceManager.GetString("MainWindow_CopyAccessPasswordButton", Culture) ?? "MainWindow_CopyAccessPasswordButton";

    public static string MainWindow_CopyIdButton =>
            ResourceManager.GetString("MainWindow_CopyIdButton", Culture) ?? "MainWindow_CopyIdButton";

    public static string MainWindow_CreateAccountLink =>
            ResourceManager.GetString("MainWindow_CreateAccountLink", Culture) ?? "MainWindow_CreateAccountLink";

    public static string MainWindow_DeviceIdHeading =>
            ResourceManager.GetString("MainWindow_DeviceIdHeading", Culture) ?? "MainWindow_DeviceIdHeading";

    public static string MainWindow_FullAccessHeading =>
            ResourceManager.GetString("MainWindow_FullAccessHeading", Culture) ?? "MainWindow_FullAccessHeading";

    public static string MainWindow_InstallServiceButton =>
            ResourceManager.GetString("MainWindow_InstallServiceButton", Culture) ?? "MainWindow_InstallServiceButton";

    public static string MainWindow_InvalidDeviceCode =>
            ResourceManager.GetString("MainWindow_InvalidDeviceCode", Culture) ?? "MainWindow_InvalidDeviceCode";

    public static string MainWindow_LanguageLabel =>
            ResourceManager.GetString("MainWindow_LanguageLabel", Culture) ?? "MainWindow_LanguageLabel";

    public static string MainWindow_LoggedOutDescription =>
            ResourceManager.GetString("MainWindow_LoggedOutDescription", Culture) ?? "MainWindow_LoggedOutDescription";

    public static string MainWindow_LoggedOutHeading =>
            ResourceManager.GetString("MainWindow_LoggedOutHeading", Culture) ?? "MainWindow_LoggedOutHeading";

    public static string MainWindow_LoginButton =>
            ResourceManager.GetString("MainWindow_LoginButton", Culture) ?? "MainWindow_LoginButton";

    public static string MainWindow_LoginFailedGeneric =>
            ResourceManager.GetString("MainWindow_LoginFailedGeneric", Culture) ?? "MainWindow_LoginFailedGeneric";

    public static string MainWindow_LoginRequiredFields =>
            ResourceManager.GetString("MainWindow_LoginRequiredFields", Culture) ?? "MainWindow_LoginRequiredFields";

    public static string MainWindow_LogoutButton =>
            ResourceManager.GetString("MainWindow_LogoutButton", Culture) ?? "MainWindow_LogoutButton";

    public static string MainWindow_OwnerText =>
            ResourceManager.GetString("MainWindow_OwnerText", Culture) ?? "MainWindow_OwnerText";

    public static string MainWindow_PasswordLabel =>
            ResourceManager.GetString("MainWindow_PasswordLabel", Culture) ?? "MainWindow_PasswordLabel";

    public static string MainWindow_RegenerateButton =>
            ResourceManager.GetString("MainWindow_RegenerateButton", Culture) ?? "MainWindow_RegenerateButton";

    public static string MainWindow_RemoveAccessPasswordButton =>
            ResourceManager.GetString("MainWindow_RemoveAccessPasswordButton", Culture) ?? "MainWindow_RemoveAccessPasswordButton";

    public static string MainWindow_RestartLaterButton =>
            ResourceManager.GetString("MainWindow_RestartLaterButton", Culture) ?? "MainWindow_RestartLaterButton";

    public static string MainWindow_RestartNeededMessage =>
            ResourceManager.GetString("MainWindow_RestartNeededMessage", Culture) ?? "MainWindow_RestartNeededMessage";

    public static string MainWindow_RestartNeededTitle =>
            ResourceManager.GetString("MainWindow_RestartNeededTitle", Culture) ?? "MainWindow_RestartNeededTitle";

    public static string MainWindow_RestartNowButton =>
            ResourceManager.GetString("MainWindow_RestartNowButton", Culture) ?? "MainWindow_RestartNowButton";

    public static string MainWindow_ServiceDescription =>
            ResourceManager.GetString("MainWindow_ServiceDescription", Culture) ?? "MainWindow_ServiceDescription";

    public static string MainWindow_ServiceInstalledOk =>
            ResourceManager.GetString("MainWindow_ServiceInstalledOk", Culture) ?? "MainWindow_ServiceInstalledOk";

    public static string MainWindow_ServiceInstalledWithFixed =>
            ResourceManager.GetString("MainWindow_ServiceInstalledWithFixed", Culture) ?? "MainWindow_ServiceInstalledWithFixed";

    public static string MainWindow_ServiceNotInstalled =>
            ResourceManager.GetString("MainWindow_ServiceNotInstalled", Culture) ?? "MainWindow_ServiceNotInstalled";

    public static string MainWindow_StatusConnecting =>
            ResourceManager.GetString("MainWindow_StatusConnecting", Culture) ?? "MainWindow_StatusConnecting";

    public static string MainWindow_StatusOffline =>
            ResourceManager.GetString("MainWindow_StatusOffline", Culture) ?? "MainWindow_StatusOffline";

    public static string MainWindow_StatusOnline =>
            ResourceManager.GetString("MainWindow_StatusOnline", Culture) ?? "MainWindow_StatusOnline";

    public static string MainWindow_StatusRegistering =>
            ResourceManager.GetString("MainWindow_StatusRegistering", Culture) ?? "MainWindow_StatusRegistering";

    public static string MainWindow_TwoFactorHint =>
            ResourceManager.GetString("MainWindow_TwoFactorHint", Culture) ?? "MainWindow_TwoFactorHint";

    public static string MainWindow_TwoFactorLabel =>
            ResourceManager.GetString("MainWindow_TwoFactorLabel", Culture) ?? "MainWindow_TwoFactorLabel";

    public static string MainWindow_UsernameLabel =>
            ResourceManager.GetString("MainWindow_UsernameLabel", Culture) ?? "MainWindow_UsernameLabel";

    public static string ServiceInstaller_ConfigFailed =>
            ResourceManager.GetString("ServiceInstaller_ConfigFailed", Culture) ?? "ServiceInstaller_ConfigFailed";

    public static string ServiceInstaller_CreateFailed =>
            ResourceManager.GetString("ServiceInstaller_CreateFailed", Culture) ?? "ServiceInstaller_CreateFailed";

    public static string ServiceInstaller_RemoveFailed =>
            ResourceManager.GetString("ServiceInstaller_RemoveFailed", Culture) ?? "ServiceInstaller_RemoveFailed";

    public static string SetAccessPassword_CancelButton =>
            ResourceManager.GetString("SetAccessPassword_CancelButton", Culture) ?? "SetAccessPassword_CancelButton";

    public static string SetAccessPassword_ConfirmButton =>
            ResourceManager.GetString("SetAccessPassword_ConfirmButton", Culture) ?? "SetAccessPassword_ConfirmButton";

    public static string SetAccessPassword_ConfirmLabel =>
            ResourceManager.GetString("SetAccessPassword_ConfirmLabel", Culture) ?? "SetAccessPassword_ConfirmLabel";

    public static string SetAccessPassword_Description =>
            ResourceManager.GetString("SetAccessPassword_Description", Culture) ?? "SetAccessPassword_Description";

    public static string SetAccessPassword_Heading =>
            ResourceManager.GetString("SetAccessPassword_Heading", Culture) ?? "SetAccessPassword_Heading";

    public static string SetAccessPassword_Installing =>
            ResourceManager.GetString("SetAccessPassword_Installing", Culture) ?? "SetAccessPassword_Installing";

    public static string SetAccessPassword_Mismatch =>
            ResourceManager.GetString("SetAccessPassword_Mismatch", Culture) ?? "SetAccessPassword_Mismatch";

    public static string SetAccessPassword_PasswordLabel =>
            ResourceManager.GetString("SetAccessPassword_PasswordLabel", Culture) ?? "SetAccessPassword_PasswordLabel";

    public static string SetAccessPassword_Title =>
            ResourceManager.GetString("SetAccessPassword_Title", Culture) ?? "SetAccessPassword_Title";

    public static string SetAccessPassword_TooShort =>
            ResourceManager.GetString("SetAccessPassword_TooShort", Culture) ?? "SetAccessPassword_TooShort";

    public static string Tray_Exit =>
            ResourceManager.GetString("Tray_Exit", Culture) ?? "Tray_Exit";

    public static string Tray_Show =>
            ResourceManager.GetString("Tray_Show", Culture) ?? "Tray_Show";

    public static string ViewerSession_ClosedByClient =>
            ResourceManager.GetString("ViewerSession_ClosedByClient", Culture) ?? "ViewerSession_ClosedByClient";

    public static string ViewerSession_ClosedDefault =>
            ResourceManager.GetString("ViewerSession_ClosedDefault", Culture) ?? "ViewerSession_ClosedDefault";

    public static string ViewerSession_ConnectionError =>
            ResourceManager.GetString("ViewerSession_ConnectionError", Culture) ?? "ViewerSession_ConnectionError";

    public static string ViewerSession_FrameTooLarge =>
            ResourceManager.GetString("ViewerSession_FrameTooLarge", Culture) ?? "ViewerSession_FrameTooLarge";

    public static string Viewer_AllMonitors =>
            ResourceManager.GetString("Viewer_AllMonitors", Culture) ?? "Viewer_AllMonitors";

    public static string Viewer_Connecting =>
            ResourceManager.GetString("Viewer_Connecting", Culture) ?? "Viewer_Connecting";

    public static string Viewer_DesktopChanged =>
            ResourceManager.GetString("Viewer_DesktopChanged", Culture) ?? "Viewer_DesktopChanged";

    public static string Viewer_DisconnectButton =>
            ResourceManager.GetString("Viewer_DisconnectButton", Culture) ?? "Viewer_DisconnectButton";

    public static string Viewer_ElevatedSuffix =>
            ResourceManager.GetString("Viewer_ElevatedSuffix", Culture) ?? "Viewer_ElevatedSuffix";

    public static string Viewer_EndingSoon =>
            ResourceManager.GetString("Viewer_EndingSoon", Culture) ?? "Viewer_EndingSoon";

    public static string Viewer_FpsLabel =>
            ResourceManager.GetString("Viewer_FpsLabel", Culture) ?? "Viewer_FpsLabel";

    public static string Viewer_FullscreenButton =>
            ResourceManager.GetString("Viewer_FullscreenButton", Culture) ?? "Viewer_FullscreenButton";

    public static string Viewer_MonitorItem =>
            ResourceManager.GetString("Viewer_MonitorItem", Culture) ?? "Viewer_MonitorItem";

    public static string Viewer_MonitorItemPrimary =>
            ResourceManager.GetString("Viewer_MonitorItemPrimary", Culture) ?? "Viewer_MonitorItemPrimary";

    public static string Viewer_Overlay_ConnectFailed =>
            ResourceManager.GetString("Viewer_Overlay_ConnectFailed", Culture) ?? "Viewer_Overlay_ConnectFailed";

    public static string Viewer_Overlay_Connecting =>
            ResourceManager.GetString("Viewer_Overlay_Connecting", Culture) ?? "Viewer_Overlay_Connecting";

    public static string Viewer_Overlay_ConnectionClosed =>
            ResourceManager.GetString("Viewer_Overlay_ConnectionClosed", Culture) ?? "Viewer_Overlay_ConnectionClosed";

    public static string Viewer_Overlay_UnknownState =>
            ResourceManager.GetString("Viewer_Overlay_UnknownState", Culture) ?? "Viewer_Overlay_UnknownState";

    public static string Viewer_Overlay_WaitingAgent =>
            ResourceManager.GetString("Viewer_Overlay_WaitingAgent", Culture) ?? "Viewer_Overlay_WaitingAgent";

    public static string Viewer_QualityLabel =>
            ResourceManager.GetString("Viewer_QualityLabel", Culture) ?? "Viewer_QualityLabel";
}
