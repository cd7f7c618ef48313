namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Responsible for storing the result of the artifact validation
/// </summary>
public class AppMainfest
{
    /// <summary>
    /// Empty strings and BuildMode.NA mean the field was never filled.
    /// </summary>
    public string UUID { get; set; } = "";
    public string executablePath { get; set; } = "";
    /// <summary>
    /// Stays null until a version has been read, so callers must check before comparing.
    /// </summary>
    public Version Version { get; set; } = null;
    public BuildMode buildMode { get; set; } = BuildMode.NA;
}

/// <summary>
/// Responsible for storing the result of the MSIX artifact validation ie. the installation package. Look at the testItems list for the deatils of the validation.
/// </summary>
public sealed class ApplicationUpdatePackageValidation
{
    public AppMainfest manifest { get; set; } = null;
    public bool IsValid { get; set; } = false;
    public string Message { get; set; } = "";
    /// <summary>
    /// Holds each individual check behind IsValid.
    /// </summary>
    public List<TestItem> testItems { get; set; } = new List<TestItem>();
}

/// <summary>
/// This class is responsible for storing the result of the query (Fetching) for a new version 
/// </summary>
public sealed class RemoteSoftwareUpdateFetchValidation
{
    // Returns true if an update is ready for download or the version is up to date, else false (server error, network issue)
    public bool IsValid()
    {
        // Both a ready download and "already current" count as valid, so Status, not IsValid,
        // decides whether anything should be downloaded.
        if (Status == SoftwareUpdateInfo.UpdateDownloadReady)
            return true;
        if (Status == SoftwareUpdateInfo.NoNewerVersion)
            return true;
        // Any other status, including the initial NA, counts as a failed query.
        return false;
    }


    // Returns the execution status of the update query
    public SoftwareUpdateInfo Status { get; set; } = SoftwareUpdateInfo.NA;
    // Returns an error message if the update query failed or up2date message
    public string Message { get; set; } = "";

    // Returns the build mode of the latest version if !IsValid = BuildMode.NA
    public BuildMode LatestBuildMode { get; set; } = BuildMode.NA;
    // Returns Latest version available if !IsValid = null
    public Version LatestVersion { get; set; } = null;
    // Returns downloadable URL for the MSIX artifact if !IsValid = ""
    public string DownloadableURL { get; set; } = "";
    // Returns the size in bytes the server gave for the artifact, 0 when unknown
    public long Size { get; set; } = 0;
    // Returns release notes for the MSIX artifact
    public List<string> ReleaseNotes { get; set; } = new List<string>();

    /// <summary>
    /// Holds the individual checks made while fetching.
    /// </summary>
    public List<TestItem> testItems { get; set; } = new List<TestItem>();
}


/// <summary>
/// This class is responsible for storing the result of the update process
/// </summary>
public class UpdateResult
{
    // Is populated by the FetchLatestVersion method, returns true if there is a new version
    public bool UpdateAvailable { get; set; } = false; 
    // Is populated by the UI when the user has confirmed the update / by the main program in case its a mandatory update
    public bool userAcceptedUpdate { get; set; } = false; 
    // Is populated by the FetchLatestVersion method, returns true if the update is optional
    public bool IsOptional { get; set; } = false; 
    // Is populated by the PrepareUpdatedAppPackage method, returns true if the preparation succeeded
    public bool UpdateShallBeInstalled { get; set; } = false; 
    // Is populated by the InstallUpdatedPackage method, returns true if the install succeeded
    public bool UpdateHasBeenInstalled { get; set; } = false;
    // Is populated by the FetchLatestVersion method, returns the new version if UpdateAvailable = true
    public Version NewVersion { get; set; } = null;
    // Is populated by the FetchLatestVersion method, returns the build mode of the new version if UpdateAvailable = true
    public BuildMode buildMode { get; set; } = BuildMode.NA;
    // Is populated when an error occured during the update process, does not incorporate errors during the automatic update the main application itself (user errors)
    public bool ErrorOccured { get; set; } = false;
    // Is populated by the FetchLatestVersion method, returns any message that the server responded with during the version fetch
    public string Message { get; set; } = "";
    // Is populated by the FetchLatestVersion method, returns release notes for the new version, if available
    public List<string> releaseNotes { get; set; } = new List<string>();

    /// <summary>
    /// Collects the individual checks across the update steps.
    /// </summary>
    public List<TestItem> testItems { get; set; } = new List<TestItem>();

    // Is populated by the PrepareUpdatedAppPackage method, returns the path to the new app package folder
    public string NewAppPackageFolder { get; set; } = string.Empty;
    // Is populated by the PrepareUpdatedAppPackage method, returns the path to the PowerShell scipt that installs the new app package
    public string InstallationPowerShellScript { get; set; } = string.Empty;
}


/// <summary>
/// Reponsible for holding the validation state of the launcher update.
/// </summary>
public class LauncherUpdateValidationResult
{
    /// <summary>
    /// true -> success, false -> fail
    /// </summary>
    public bool IsValid { get; set; } = false;
    /// <summary>
    /// Human readable message only.
    /// </summary>
    public string Message { get; set; } = "";
    /// <summary>
    /// Just informational, to let the user know.
    /// </summary>
    public long NrFilesVerified { get; set; } = 0;
    /// <summary>
    /// Where we copy and expand the MSIX package
    /// </summary>
    public string launcherMSIXFilePath { get; set; } = "";
}
