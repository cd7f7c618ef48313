namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Represents individual test results
/// </summary>
public class TestItem
{
  /// <summary>Gets or sets the index of the test ID.</summary>
  public int IDIndex { get; set; } = -1;

  /// <summary>Gets or sets the test ID.</summary>
  public string ID { get; set; } = "";

  /// <summary>Gets or sets the class name.</summary>
  public string ClassName { get; set; } = "";

  /// <summary>Gets or sets the description.</summary>
  public string Description { get; set; } = "";

  /// <summary>Gets or sets whether the test was successful.</summary>
  public bool Success { get; set; } = false;

  /// <summary>Gets or sets the timestamp when the test started.</summary>
  public DateTime Start = DateTime.Now;

  /// <summary>Gets or sets the description for the test's success or failure.</summary>
  public string Message { get; set; } = "";

  /// <summary>Gets or sets the test type category.</summary>
  public TestType Type { get; set; } = TestType.General;

  /// <summary>Gets or sets the test status.</summary>
  public TestStatus Status { get; set; } = TestStatus.NotStarted;
}

/// <summary>
/// Represents a summary of diagnostic tests and their results
/// </summary>
public class TestSummary
{
  /// <summary>Gets or sets the total number of tests that were executed.</summary>
  public int TotalTests { get; set; } = 0;

  /// <summary>Gets or sets the number of tests that passed successfully.</summary>
  public int PassedTests { get; set; } = 0;

  /// <summary>Gets or sets the number of tests that failed.</summary>
  public int FailedTests { get; set; } = 0;

  /// <summary>Gets or sets the number of tests that generated warnings.</summary>
  public int WarningTests { get; set; } = 0;

  /// <summary>Gets or sets the number of tests that were skipped.</summary>
  public int SkippedTests { get; set; } = 0;

  /// <summary>Gets or sets the number of tests that were not implemented.</summary>
  public int NotImpemlementedTests { get; set; } = 0;

  /// <summary>Gets or sets the timestamp when the test execution began.</summary>
  public DateTime Start = DateTime.Now;

  /// <summary>Gets or sets the timestamp when the test execution completed.</summary>
  public DateTime End = default;
}

/// <summary>
/// Defines test specifications and configuration parameters for diagnostic testing
/// </summary>
public class TestSpecification
{
  /// <summary>Gets or sets the export format for test results.</summary>
  public ExportFormat export { get; set; } = ExportFormat.NONE;

  /// <summary>Gets or sets the login name for authentication tests.</summary>
  public string loginName { get; set; } = "";

  /// <summary>Gets or sets the login password for authentication tests.</summary>
  public string loginPassword { get; set; } = "";

  /// <summary>Gets or sets whether to test all user modes.</summary>
  public bool TestAllUserMode { get; set; } = false;

  /// <summary>Gets or sets whether to test all service environments.</summary>
  public bool TestAllServiceEnvironment { get; set; } = false;

  /// <summary>Gets or sets the number of times to repeat the test execution.</summary>
  public int repeatCount { get; set; } = 1;
}

/// <summary>
/// Represents information about the system's operational context and capabilities
/// </summary>
public class HostEnvironment
{
  /// <summary>Gets or sets the Windows user account name.</summary>
  public string WindowsUser { get; set; } = "";

  /// <summary>Gets or sets the machine name.</summary>
  public string Machine { get; set; } = "";

  /// <summary>Gets or sets the Windows version.</summary>
  public string WindowsVersion { get; set; } = "";

  /// <summary>Gets or sets the OS architecture.</summary>
  public string OSArchitecture { get; set; } = "";

  /// <summary>Gets or sets the processor architecture.</summary>
  public string ProcessorArchitecture { get; set; } = "";

  /// <summary>Gets or sets the .NET framework version.</summary>
  public string NetFramework { get; set; } = "";

  /// <summary>Gets or sets the total physical RAM in bytes.</summary>
  public ulong TotalRAM { get; set; } = 0;

  /// <summary>Gets or sets the CPU name.</summary>
  public string CPUName { get; set; } = "";

  /// <summary>Gets or sets the list of GPU names.</summary>
  public List<string> GPUList { get; set; } = new();

  /// <summary>Gets or sets the list of monitor resolutions.</summary>
  public List<(string MonitorName, int? Width, int? Height)> MonitorList { get; set; } = new();

  /// <summary>Gets or sets the list of IPv4 addresses of the host.</summary>
  public List<string> IPv4Addresses { get; set; } = new();

  /// <summary>Gets or sets the list of MAC addresses (required to unique identify a computer over sessions).</summary>
  public List<string> MACAddresses { get; set; } = new();
}

/// <summary>
/// Represents comprehensive metadata about a diagnostic test session
/// </summary>
public class DiagnosticMetaData
{
  /// <summary>Gets or sets the unique identifier for this test session.</summary>
  public string TestUUID { get; set; } = Guid.NewGuid().ToString();

  /// <summary>Gets or sets the name of the test session.</summary>
  public string Name { get; set; } = "";

  /// <summary>Gets or sets the date and time when the test session was executed.</summary>
  public DateTime TestDate { get; set; } = DateTime.Now;

  /// <summary>Gets or sets the description of the test session.</summary>
  public string Description { get; set; } = "";

  /// <summary>Gets or sets the name of the launcher application.</summary>
  public string LauncherName { get; set; } = "";

  /// <summary>Gets or sets the version of the launcher application.</summary>
  public Version LauncherVersion { get; set; } = new Version();

  /// <summary>Gets or sets the build mode of the launcher.</summary>
  public BuildMode LauncherBuild { get; set; } = BuildMode.NA;

  /// <summary>Gets or sets the Git commit hash of the launcher build.</summary>
  public string GitCommitHash { get; set; } = "";

  /// <summary>Gets or sets the Git commit date of the launcher build.</summary>
  public DateTime GitCommitDate { get; set; } = DateTime.MinValue;

  /// <summary>Gets or sets the Git commit tag of the launcher build.</summary>
  public string GitCommitTag { get; set; } = "";

  /// <summary>Gets or sets the Git branch of the launcher build.</summary>
  public string GitCommitBranch { get; set; } = "";

  /// <summary>Gets or sets the unique identifier of the launcher.</summary>
  public string LauncherUUID { get; set; } = "";

  /// <summary>Gets or sets the name of the target application being tested.</summary>
  public string MainAppName { get; set; } = "";

  /// <summary>Gets or sets the version of the target application being tested.</summary>
  public Version MainAppVersion { get; set; } = new Version();

  /// <summary>Gets or sets the build mode of the target application.</summary>
  public BuildMode MainAppBuild { get; set; } = BuildMode.NA;

  /// <summary>Gets or sets the unique identifier of the target application.</summary>
  public string MainAppUUID { get; set; } = "";

  /// <summary>Gets or sets the full path to the target application executable.</summary>
  public string ExecutableFilePath { get; set; } = "";

  /// <summary>Gets or sets the test specifications and configuration.</summary>
  public TestSpecification TestSpecification = new();

  /// <summary>Gets or sets the host environment information.</summary>
  public HostEnvironment HostInfo { get; set; } = new();
}
