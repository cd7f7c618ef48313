namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Build channel of a launcher or main-app build. NA (0) is "not known"; servers and manifests
/// send prod/beta/dev, parsed ignoring case.
/// </summary>
public enum BuildMode
{
    NA,
    PROD,
    BETA,
    DEV
}

/// <summary>Backend environment the launcher talks to.</summary>
public enum ServiceEnvironment
{
    NA,
    DEV,
    PROD
}

public enum SoftwareType
{
    NA,
    LAUNCHER,
    MEDICAL_DEVICE
}

public enum SERVICE_URLS
{
    AUTHENTICATION,
    MAIN_APP_QUERY,
    LAUNCHER_APP_QUERY,
    EULA_QUERY
}

public enum LauncherMode
{
    SPLASH_ONLY,
    SPLASH_UPDATE_LAUNCHER,
    SPLASH_UPDATE_LAUNCH_LOGIN,
    SPLASH_UPDATE_LAUNCHER_AND_APP,
    LOGIN_ONLY,
    SPLASH_UPDATE_LAUNCHER_LOGIN_UPDATE_APP
}

public enum CurrentExecutionState
{
    INITIALIZATION,
    SPLASH,
    DEVELOPER_SETTINGS,
    UPDATE_LAUNCHER,
    LOGIN,
    ENSURE_EULA_ACCEPT,
    UPDATE_APPLICATION,
    FINALIZING
}

public enum ExitState
{
    UNKNOWN,
    APPLICATION_LAUNCH,
    USER_EXIT,
    APPLICATION_ALREADY_RUNNING,
    USER_DECLINED_LAUNCHER_UPDATE,
    USER_DECLINED_MAINAPP_UDAPTE,
    USER_DECLINED_EULA,
    LAUNCHER_UPDATE,
    ERROR_FOUND
}

/// <summary>The product the launcher is built for (MainAppUUID).</summary>
public enum APPLICATION
{
    NA,
    APP_PACK,
    DALVATRO,
    ANLIVA_DBS
}

public enum AVAILABLE_CONFIGURATIONS
{
    DEVELOPER_MODE,
    UPDATE_POLICY,
    ALLOW_LAUNCHER_BETA
}

public enum LoginFlowStatus
{
    Success,
    RequiresPasswordUpdate,
    Failure,
    CommunicationError,
    WrongCredentials,
    Cancelled,
    NoInternet
}

public enum AuthenticationStatus
{
    NotAuthenticated,
    Authenticated,
    InvalidCredentials,
    NoInternet,
    RequiresPasswordChange,
    PasswordChanged,
    Error
}

public enum RemoteUpdateResponse
{
    NA,
    NO_INTERNET,
    AUTHORIZATION_ERROR,
    SERVER_COMMUNICATION_ERROR,
    DATA_ERROR,
    NO_REMOTE_VERSION,
    REMOTE_VERSION_AVAILABLE,
    UNKNOWN_SERVER_RESPONSE
}

/// <summary>
/// Outcome of a release query (RemoteSoftwareUpdateFetchValidation.Status). The values after
/// NoNewerVersion are failures, mirroring RemoteUpdateResponse's (an unknown answer counts as a
/// communication error).
/// </summary>
public enum SoftwareUpdateInfo
{
    NA,
    UpdateDownloadReady,
    NoNewerVersion,
    NoInternet,
    AuthorizationError,
    ServerCommunicationError,
    DataError
}

public enum TestStatus
{
    NotStarted,
    Running,
    Success,
    Failed,
    Warning,
    Skipped,
    NotImplemented
}

public enum TestType
{
    General,
    Application,
    FileSystem,
    Network
}

public enum ExportFormat
{
    NONE,
    PDF,
    XLSX,
    CSV
}

public enum ProgressOutcome
{
    Running,
    Completed,
    Failed,
    Canceled
}

public enum EulaReportAction
{
    Usage,
    List,
    Display
}

public sealed record NuGetPackageVersion(string Id, string Version);

/// <summary>A human-readable message handed back with a result.</summary>
public sealed record MessageDetail(string Message);

public static class AppConstants
{
    public static class Files
    {
        public static readonly string IconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Launcher.ico");
        public static readonly string ConsoleIconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Console.ico");
    }
}
