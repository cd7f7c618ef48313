/*
 * Reads the launcher's identity, build mode, endpoint paths and credentials from the assembly's
 * metadata attributes when the object is constructed. During initialization it picks one of three
 * application profiles by MainAppUUID and builds that profile's window theme, with the window size
 * derived from the primary monitor's scale. It also keeps a JSON install index, located through
 * FileSystemManager, that records each version and build-mode pair passed through
 * EnsureLauncherInstallIndexUpdatedAsync, and returns it as a sorted history or as text lines.
 * Validation turns every metadata entry, every install-history row and the profile choice into
 * test items. The constructor's metadata pass must come before InitializeCoreAsync, because
 * specialization reads MainAppUUID.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Bravitra.ApplicationLauncher.Managers;
using System.Reflection;
using Bravitra.UIFramework;
using Windows.Graphics;
using Windows.UI;

namespace Bravitra.ApplicationLauncher
{
    /// <summary>
    /// Declares a dependency on FileSystemManager, which InitializeCoreAsync obtains through
    /// Require and the install-index methods fetch on demand if it is still unset.
    /// </summary>
    public class LauncherDetailsManager : ServiceManager, IDependsOn<FileSystemManager>
    {

        // ************************************* CLASS CONSTANTS ******************************************

        public const string APP_UUID_LAUNCHER = "412f37f3-d068-4564-be52-2924275ed7f0";
        /// <summary>
        /// APP_PACK, DALVATRO and ANLIVA_DBS are the three values SpecializeApplication matches
        /// against MainAppUUID; APP_UUID_LAUNCHER, declared just above, has no case there.
        /// </summary>
        public const string APP_UUID_APP_PACK = "f3c8a4d2-9e6b-4b2a-8d17-3f6c9b1e2a45";
        public const string APP_UUID_DALVATRO = "524979a3-8565-48d1-ae18-101555e498c5";
        public const string APP_UUID_ANLIVA_DBS = "223e4567-e89b-12d3-a456-426614174001";

        // ************************************* CLASS-LEVEL PROPERTIES ******************************************
        public APPLICATION _application { get; private set; } = APPLICATION.NA;
        public LauncherMode _launcherMode { get; private set; } = LauncherMode.SPLASH_UPDATE_LAUNCHER_LOGIN_UPDATE_APP;
        public string Identifier { get; private set; } = "";
        public string UUID { get; private set; } = "";
        public string Name { get; private set; } = "";
        /// <summary>
        /// Starts at 0.0.0 and is replaced by the Version metadata in GetAssemblyInfo;
        /// SetTempLauncherVersion can override it, and RestoreLauncherVersion puts the parsed value
        /// back.
        /// </summary>
        public Version version { get; private set; } = new Version(0, 0, 0);
        /// <summary>
        /// Copy of the successfully parsed metadata version; it stays 0.0.0 when parsing fails or
        /// no Version entry exists, which RestoreLauncherVersion treats as nothing to restore.
        /// </summary>
        private Version BackupVersion { get; set; } = new Version(0, 0, 0);
        /// <summary>
        /// Mapped from the BuildMode metadata string; its ToString form is what install-index rows
        /// store and compare case-insensitively.
        /// </summary>
        public BuildMode buildMode { get; private set; } = BuildMode.NA;
        /// <summary>
        /// Selects the application profile in SpecializeApplication; any value other than the three
        /// handled constants makes initialization throw.
        /// </summary>
        public string MainAppUUID { get; private set; } = "";
        public string MainAppName { get; private set; } = "";
        public string MainAppNameLong { get; private set; } = "";
        public string MainAppNameDesc { get; private set; } = "";
        public string MainAppExe { get; private set; } = "";
        public string MainAppAuthor { get; private set; } = "";
        public string ProdBaseURL { get; private set; } = "";
        public string DevBaseURL { get; private set; } = "";
        public string ConnectivityProbeURL { get; private set; } = "";
        public string LauncherGatewayPath { get; private set; } = "";
        public string LauncherXPlatformVersion { get; private set; } = "";
        public string LauncherAppQueryPath { get; private set; } = "";
        public string LauncherMainAppQueryPath { get; private set; } = "";
        public string LauncherAuthTokenPath { get; private set; } = "";
        public string LauncherUpdateCredentialsPath { get; private set; } = "";
        public string LauncherEULAQueryPath { get; private set; } = "";
        public string LauncherDownloadPathPrefix { get; private set; } = "";
        public string ClientSecretDev { get; private set; } = "";
        public string ClientSecretProd { get; private set; } = "";
        public string ClientGatewayPath { get; private set; } = "";
        public string ClientXPlatformVersion { get; private set; } = "";
        public string ClientGatewayApiKeyDev { get; private set; } = "";
        public string ClientGatewayApiKeyProd { get; private set; } = "";
        public string JiraApiUrl { get; private set; } = "";
        public string JiraServiceAccountEmail { get; private set; } = "";
        public string JiraServiceAccountToken { get; private set; } = "";
        public string GitCommitHash { get; private set; } = "";
        public string GitCommitTag { get; private set; } = "";
        /// <summary>
        /// DateTime.MinValue remains when no GitCommitDate metadata entry was read.
        /// </summary>
        public DateTime GitCommitDate { get; private set; } = DateTime.MinValue;
        public string GitCommitBranch { get; private set; } = "";
        /// <summary>
        /// Filled by SpecializeApplication with images, the content-area fraction and a window
        /// theme for the chosen profile.
        /// </summary>
        public UITheme _uiTheme { get; private set; } = new();

        /// <summary>
        /// Multiplier for font sizes and ScaleFactor; all three profiles set it to 1.0, giving a
        /// base font of 14 and a header font of 18.
        /// </summary>
        private double _scale;
        /// <summary>
        /// Primary monitor scale as a fraction; for example, a ScalePercent of 125 gives 1.25.
        /// </summary>
        private double OS_Scaling;
        /// <summary>
        /// Divisor applied to the image's pixel size before OS scaling; every profile uses 1.5.
        /// </summary>
        private double ImageDownSamplingFactor;
        private int ImageOriginalWidth;
        private int ImageOriginalHeight;
        /// <summary>
        /// Window size in pixels handed to the theme, computed from the image size, the
        /// downsampling factor and OS_Scaling.
        /// </summary>
        private int _finalWidth;
        private int _finalHeight;
        /// <summary>
        /// Assigned in InitializeCoreAsync; null! lets it start unset, and GetInstallIndexPath
        /// fills it when an install-index method runs first.
        /// </summary>
        private FileSystemManager _fileSystemManager = null!;
        /// <summary>
        /// Reads the assembly metadata immediately, so the identity and endpoint properties are
        /// populated before the engine initializes this manager.
        /// </summary>
        public LauncherDetailsManager(LauncherEngine engine) : base(engine)
        {
            GetAssemblyInfo();
        }
        /// <summary>
        /// Resolves FileSystemManager first and then specializes; SpecializeApplication throws for
        /// an unknown MainAppUUID, so the log line and the completed task are reached only for a
        /// known application.
        /// </summary>
        protected override Task InitializeCoreAsync(CancellationToken ct)
        {
            //call a dependency

            _fileSystemManager = this.Require<FileSystemManager>();

            SpecializeApplication();

            // Logged only after specialization has succeeded.
            _loggingManager.Info("LauncherAppManager initialized for " + MainAppName + " UUID: " + MainAppUUID);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Holds nothing that needs releasing, so it completes at once.
        /// </summary>
        public override Task ShutdownAsync() => Task.CompletedTask;
        /// <summary>
        /// Builds one test item per GetInfo entry, one per install-history row and one for the
        /// profile choice, in that order.
        /// </summary>
        protected override async Task<List<TestItem>> ValidateCoreAsync(TestSpecification? testSpec, CancellationToken ct = default)
        {
            List<TestItem> returnList = new List<TestItem>();

            Dictionary<string, string> info = GetInfo();
            TestStatus status = TestStatus.Failed;
            foreach (var kvp in info)
            {
                // An empty GitCommitTag is only a warning, and any other empty entry fails;
                // non-empty entries succeed whatever this status holds.
                if (kvp.Key == "GitCommitTag") status = TestStatus.Warning;
                else status = TestStatus.Failed;

                // The message shows the value, except for keys starting with ClientSecret, which
                // are reported only as set; for example, Version 1.2.3 gives "Version is set to:
                // 1.2.3".
                TestItem item = new()
                {
                    ClassName = GetType().Name,
                    Description = "Appinfo Validation",
                    Success = string.IsNullOrEmpty(kvp.Value) ? false : true,
                    Status = string.IsNullOrEmpty(kvp.Value) ? status : TestStatus.Success,
                    Message = string.IsNullOrEmpty(kvp.Value) ? kvp.Key + " is NOT set." : kvp.Key.StartsWith("ClientSecret") ? kvp.Key + " is set." : kvp.Key + " is set to: " + kvp.Value,
                    Type = TestType.Application
                };
                returnList.Add(item);
            }
            // Installation history checks
            var hist = await GetInstallHistoryAsync().ConfigureAwait(false);
            // A row fails when its version is 0.0 with Build at most 0. An unparsable stored
            // version becomes new Version(0, 0), whose Build is -1, so that row fails; 0.0.1
            // succeeds.
            foreach (var h in hist)
            {
                TestItem item = new()
                {
                    ClassName = GetType().Name,
                    Description = "Launcher Validation",
                    Success = h.Version.Major > 0 || h.Version.Minor > 0 || h.Version.Build > 0,
                    Status = h.Version.Major == 0 && h.Version.Minor == 00 && h.Version.Build <= 0 ? TestStatus.Failed : TestStatus.Success,
                    Message = h.Version.Major == 0 && h.Version.Minor == 00 && h.Version.Build <= 0 ? $"Install history entry has invalid version: Version={h.Version}, BuildMode={h.BuildMode}, InstalledUtc={h.InstalledUtc}" : $"Found install history entry: Version={h.Version}, BuildMode={h.BuildMode}, InstalledUtc={h.InstalledUtc}",
                    Type = TestType.Application
                };
                returnList.Add(item);
            }
            // NA is the initializer value and is kept until SpecializeApplication matches a known
            // UUID.
            if (_application == APPLICATION.NA)
            {
                TestItem item = new()
                {
                    ClassName = GetType().Name,
                    Description = "Application Specialization",
                    Success = false,
                    Status = TestStatus.Failed,
                    Message = "Application specialization could not be determined for MainAppUUID: " + MainAppUUID,
                    Type = TestType.Application
                };
                returnList.Add(item);
            }
            else
            {
                TestItem item = new()
                {
                    ClassName = GetType().Name,
                    Description = "Application Specializationn",
                    Success = true,
                    Status = TestStatus.Success,
                    Message = $"Application specialized as {_application} for MainAppUUID: {MainAppUUID}",
                    Type = TestType.Application
                };
                returnList.Add(item);
            }
            return returnList;
        }
        /// <summary>
        /// Overrides version without touching BackupVersion, so RestoreLauncherVersion can return
        /// to the metadata value; meanwhile EnsureLauncherInstallIndexUpdatedAsync and GetInfo see
        /// the temporary value.
        /// </summary>
        public void SetTempLauncherVersion(Version tempVersion)
        {
            version = tempVersion;
        }
        public void RestoreLauncherVersion()
        {
            // Version overloads != to compare by value, so a parsed 0.0.0 also counts as no
            // backup; in that case the temporary version stays in place.
            if (BackupVersion != null && BackupVersion != new Version(0, 0, 0))
            {
                version = BackupVersion;
            }
        }
        /// <summary>
        /// Resolves FileSystemManager on demand, so install-index calls made before
        /// InitializeCoreAsync still get a path.
        /// </summary>
        private string GetInstallIndexPath()
        {
            if (_fileSystemManager == null)
            {
                _fileSystemManager = this.Require<FileSystemManager>();
            }
            return _fileSystemManager.GetLauncherInstallIndexPath();
        }

        /// <summary>
        /// Adds a row for the current version and build mode unless one already exists, comparing
        /// strings without regard to case; for example, version 1.2.3 with BuildMode PROD matches a
        /// stored row of "1.2.3" and "prod". An existing row keeps its original install time.
        /// </summary>
        public async Task EnsureLauncherInstallIndexUpdatedAsync()
        {
            string verStr = version.ToString();
            string buildStr = buildMode.ToString();

            // A missing or unreadable index yields an empty list, in which case the file is
            // rewritten holding only the new row.
            var rows = await ReadInstallRowsAsync(GetInstallIndexPath()).ConfigureAwait(false);

            // Only append if missing
            var existing = rows.FirstOrDefault(r =>
                string.Equals(r.Version, verStr, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.BuildMode, buildStr, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                // The timestamp is recorded in UTC, and GetInstallHistoryAsync sorts on it.
                rows.Add(new InstallRow(verStr, buildStr, DateTime.UtcNow));
                // Rewrites the whole list, not just the new row; the path is fetched again but
                // comes from the same manager.
                await WriteInstallRowsAsync(GetInstallIndexPath(), rows).ConfigureAwait(false);
            }
            // else: nothing to do—already indexed
        }

        /// <summary>
        /// Formats the sorted history as fixed-width lines: the version left-aligned in 12
        /// characters, the build mode in 10, then the UTC timestamp as yyyy-MM-dd HH:mm:ss. For
        /// example, version 1.2.3 is followed by seven spaces before the build mode.
        /// </summary>
        public async Task<List<string>> GetInstallHistoryTable()
        {
            var installHistory = await GetInstallHistoryAsync().ConfigureAwait(false);
            List<string> tableLines = new List<string>();
            // Print table view (Version + BuildMode + InstalledUtc)
            foreach (var e in installHistory)
            {
                // Deconstructs the tuple; inside this loop the local names shadow the Version
                // type.
                var (Version, BuildMode, InstalledUtc) = e;
                tableLines.Add($"{Version,-12}{BuildMode,-10}{InstalledUtc:yyyy-MM-dd HH:mm:ss}");
            }
            return tableLines;
        }

        /// <summary>
        /// Parses each stored version string, substituting 0.0 when parsing fails, and orders the
        /// rows by InstalledUtc ascending; rows with equal timestamps keep their file order because
        /// OrderBy is stable.
        /// </summary>
        public async Task<List<(Version Version, string BuildMode, DateTime InstalledUtc)>> GetInstallHistoryAsync()
        {
            var rows = await ReadInstallRowsAsync(GetInstallIndexPath()).ConfigureAwait(false);
            return rows
                .Select(r => (Version: Version.TryParse(r.Version, out var v) ? v : new Version(0, 0), r.BuildMode, r.InstalledUtc))
                .OrderBy(r => r.InstalledUtc)
                .ToList();
        }

        /// <summary>
        /// Returns an empty list for a missing file, a JSON null document, or any read or
        /// deserialization exception, so callers never see a failure from here.
        /// </summary>
        private static async Task<List<InstallRow>> ReadInstallRowsAsync(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return new List<InstallRow>();
                var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
                // The ?? covers a file whose content is the JSON literal null.
                return System.Text.Json.JsonSerializer.Deserialize<List<InstallRow>>(json) ?? new List<InstallRow>();
            }
            catch
            {
                // if file is corrupt, start fresh
                return new List<InstallRow>();
            }
        }

        /// <summary>
        /// Creates the parent folder if needed and replaces the file with indented JSON of all the
        /// rows; exceptions are not caught here and reach the caller.
        /// </summary>
        private static async Task WriteInstallRowsAsync(string path, List<InstallRow> rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(path, json).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the metadata values as strings under fixed keys; ValidateCoreAsync reports every
        /// key, so a key added here becomes a new validation item.
        /// </summary>
        public Dictionary<string, string> GetInfo()
        {
            var d = new Dictionary<string, string>
            {
                { "Identifier",      Identifier },
                { "Name",           Name },
                { "UUID",           UUID },
                { "Version",        version.ToString() }
            };
            d.Add("BuildMode", buildMode.ToString());
            d.Add("MainAppUUID", MainAppUUID);
            d.Add("MainAppName", MainAppName);
            d.Add("MainAppExe", MainAppExe);
            d.Add("MainAppAuthor", MainAppAuthor);
            d.Add("ProdBaseURL", ProdBaseURL);
            d.Add("DevBaseURL", DevBaseURL);
            d.Add("ConnectivityProbeURL", ConnectivityProbeURL);
            d.Add("LauncherXPlatformVersion", LauncherXPlatformVersion);
            d.Add("LauncherGatewayPath", LauncherGatewayPath);
            d.Add("LauncherMainAppQueryPath", LauncherMainAppQueryPath);
            d.Add("LauncherAppQueryPath", LauncherAppQueryPath);
            d.Add("LauncherAuthTokenPath", LauncherAuthTokenPath);
            d.Add("LauncherUpdateCredentialsPath", LauncherUpdateCredentialsPath);
            d.Add("LauncherEULAQueryPath", LauncherEULAQueryPath);
            // The key is LauncherDownloadPrefix, not the property name, so validation messages use
            // this shorter key.
            d.Add("LauncherDownloadPrefix", LauncherDownloadPathPrefix);
            // Both client secrets go into the returned dictionary; ValidateCoreAsync reports only
            // whether they are set, never their values.
            d.Add("ClientSecretDev", ClientSecretDev);
            d.Add("ClientSecretProd", ClientSecretProd);
            d.Add("ClientGatewayPath", ClientGatewayPath);
            d.Add("ClientXPlatformVersion", ClientXPlatformVersion);
            d.Add("GitCommitHash", GitCommitHash);
            d.Add("GitCommitTag", GitCommitTag);
            // Converted to local time before formatting, whereas the install-history table shows
            // UTC times.
            d.Add("GitCommitDate", GitCommitDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            d.Add("GitCommitBranch", GitCommitBranch);
            return d;
        }
        /// <summary>
        /// Scans this assembly's AssemblyMetadata attributes and copies each recognised key into
        /// its property; keys the switch does not list are ignored.
        /// </summary>
        private void GetAssemblyInfo()
        {
            var myAssm = Assembly.GetExecutingAssembly();
            var myMetaAttrs = myAssm.GetCustomAttributes<AssemblyMetadataAttribute>();
            foreach (AssemblyMetadataAttribute myMetaAttr in myMetaAttrs)
            {
                // Entries with an empty key or value are skipped, so the property keeps its
                // default; when a key repeats, the later attribute processed overwrites the
                // earlier one.
                if (!String.IsNullOrEmpty(myMetaAttr.Value) && !String.IsNullOrEmpty(myMetaAttr.Key))
                {
                    switch (myMetaAttr.Key)
                    {
                        case "Identifier":
                            Identifier = myMetaAttr.Value;
                            break;
                        case "Name":
                            Name = myMetaAttr.Value;
                            break;
                        case "UUID":
                            UUID = myMetaAttr.Value;
                            break;
                        case "Version":
                            // On success, version and BackupVersion both take the parsed value.
                            // new Version throws for text such as "1" or "1.x", and the catch then
                            // resets version to 0.0.0 while BackupVersion keeps its default.
                            try
                            {
                                version = new Version(myMetaAttr.Value);
                                BackupVersion = version; // Backup the original version
                            }
                            catch (Exception) { version = new Version(0, 0, 0); }
                            break;
                        case "BuildMode":
                            // Matched without regard to case: "beta", "dev" or "development", and
                            // "prod" or "production" map to their modes, and any other text gives
                            // NA.
                            switch (myMetaAttr.Value.ToLower())
                            {
                                case "beta":
                                    buildMode = BuildMode.BETA;
                                    break;
                                case "dev":
                                    buildMode = BuildMode.DEV;
                                    break;
                                case "development":
                                    buildMode = BuildMode.DEV;
                                    break;
                                case "prod":
                                    buildMode = BuildMode.PROD;
                                    break;
                                case "production":
                                    buildMode = BuildMode.PROD;
                                    break;
                                default:
                                    buildMode = BuildMode.NA;
                                    break;
                            }
                            break;
                        case "MainAppUUID":
                            MainAppUUID = myMetaAttr.Value;
                            break;
                        case "MainAppName":
                            MainAppName = myMetaAttr.Value;
                            break;
                        case "MainAppNameLong":
                            MainAppNameLong = myMetaAttr.Value;
                            break;
                        case "MainAppNameDesc":
                            MainAppNameDesc = myMetaAttr.Value;
                            break;
                        case "MainAppExe":
                            MainAppExe = myMetaAttr.Value;
                            break;
                        case "MainAppAuthor":
                            MainAppAuthor = myMetaAttr.Value;
                            break;
                        case "ProdBaseURL":
                            ProdBaseURL = myMetaAttr.Value;
                            break;
                        case "DevBaseURL":
                            DevBaseURL = myMetaAttr.Value;
                            break;
                        case "ConnectivityProbeURL":
                            ConnectivityProbeURL = myMetaAttr.Value;
                            break;
                        case "LauncherXPlatformVersion":
                            LauncherXPlatformVersion = myMetaAttr.Value;
                            break;
                        case "LauncherGatewayPath":
                            LauncherGatewayPath = myMetaAttr.Value;
                            break;
                        case "LauncherMainAppQueryPath":
                            LauncherMainAppQueryPath = myMetaAttr.Value;
                            break;
                        case "LauncherAppQueryPath":
                            LauncherAppQueryPath = myMetaAttr.Value;
                            break;
                        case "LauncherAuthTokenPath":
                            LauncherAuthTokenPath = myMetaAttr.Value;
                            break;
                        case "LauncherUpdateCredentialsPath":
                            LauncherUpdateCredentialsPath = myMetaAttr.Value;
                            break;
                        case "LauncherEULAQueryPath":
                            LauncherEULAQueryPath = myMetaAttr.Value;
                            break;
                        case "LauncherDownloadPathPrefix":
                            LauncherDownloadPathPrefix = myMetaAttr.Value;
                            break;
                        case "ClientSecretDev":
                            ClientSecretDev = myMetaAttr.Value;
                            break;
                        case "ClientSecretProd":
                            ClientSecretProd = myMetaAttr.Value;
                            break;
                        case "ClientGatewayPath":
                            ClientGatewayPath = myMetaAttr.Value;
                            break;
                        case "ClientXPlatformVersion":
                            ClientXPlatformVersion = myMetaAttr.Value;
                            break;
                        case "ClientGatewayApiKeyDev":
                            ClientGatewayApiKeyDev = myMetaAttr.Value;
                            break;
                        case "ClientGatewayApiKeyProd":
                            ClientGatewayApiKeyProd = myMetaAttr.Value;
                            break;
                        case "GitCommitHash":
                            GitCommitHash = myMetaAttr.Value;
                            break;
                        case "GitCommitTag":
                            GitCommitTag = myMetaAttr.Value;
                            break;
                        case "GitCommitDate":
                            // Parsed with DateTime.Parse under the current culture, unlike the
                            // other entries, which are copied as plain text.
                            GitCommitDate = DateTime.Parse(myMetaAttr.Value);
                            break;
                        case "GitCommitBranch":
                            GitCommitBranch = myMetaAttr.Value;
                            break;
                        case "JiraApiUrl":
                            JiraApiUrl = myMetaAttr.Value;
                            break;
                        case "JiraServiceAccountEmail":
                            JiraServiceAccountEmail = myMetaAttr.Value;
                            break;
                        case "JiraServiceAccountToken":
                            JiraServiceAccountToken = myMetaAttr.Value;
                            break;
                    }
                }
            }

        }
        /// <summary>
        /// Finds the index of the first monitor flagged as primary, then fills the profile, window
        /// size and theme for MainAppUUID. The three profiles share the same size and font logic
        /// and differ in accent colour, tint opacity and images.
        /// </summary>
        private void SpecializeApplication()
        {
            IReadOnlyList<MonitorInfo> AllMonitors = DisplayEnumerator.GetAllMonitors();
            // primaryIndex counts the monitors checked so far, and primaryFlagIndex records that
            // count when the primary monitor is found.
            int primaryIndex = 0;
            int primaryFlagIndex = -1;
            foreach (var monitor in AllMonitors)
            {
                if (monitor.IsPrimary)
                {
                    primaryFlagIndex = primaryIndex;
                    break;
                }
                primaryIndex++;
            }

            switch (MainAppUUID)
            {
                case APP_UUID_APP_PACK:
                    _application = APPLICATION.APP_PACK;
                    _scale = 1.0;
                    ImageOriginalWidth = 1400;
                    ImageOriginalHeight = 800;
                    ImageDownSamplingFactor = 1.5;
                    // Scale of the primary monitor found above; for example, 150 percent gives
                    // 1.5.
                    OS_Scaling = AllMonitors[primaryFlagIndex].ScalePercent / 100.0;
                    // Worked example: 1400 / 1.5 = 933.33, and at 125% scaling, 933.33 × 1.25 =
                    // 1166.67, which the cast truncates to 1166; the height is 800 / 1.5 × 1.25 =
                    // 666. At 150% scaling the window comes out at exactly 1400 by 800.
                    _finalWidth = (int)((ImageOriginalWidth / ImageDownSamplingFactor) * OS_Scaling);
                    _finalHeight = (int)((ImageOriginalHeight / ImageDownSamplingFactor) * OS_Scaling);
                    // Loaded by manifest resource name; the APP_PACK and DALVATRO profiles use the
                    // same embedded splash image.
                    _uiTheme.HeroImage.Source = LauncherEngine.LoadEmbeddedImage("Bravitra.ApplicationLauncher.Assets.Embedded.SplashScreenLauncher.png");
                    _uiTheme.ContentAreaFraction = 0.45;
                    // The three tint colours share one RGB value and step alpha from 0 to 22 to
                    // 145 across start, middle and end; the window is fixed-size, centred and has
                    // no title bar.
                    _uiTheme.windowTheme =
                        new StarTheme()
                        {
                            ElementTheme = ElementTheme.Dark,
                            MicaKind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base,
                            BackdropTheme = Microsoft.UI.Composition.SystemBackdrops.SystemBackdropTheme.Dark,
                            TintColorStart = Windows.UI.Color.FromArgb(0, 0, 120, 215),
                            TintColorMiddle = Windows.UI.Color.FromArgb(22, 0, 120, 215),
                            TintColorEnd = Windows.UI.Color.FromArgb(145, 0, 120, 215),
                            AccentColor1 = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 153, 230)),
                            TintOpacity = 0.7,
                            WindowWidth = _finalWidth,
                            WindowHeight = _finalHeight,
                            CenterOnLaunch = true,
                            HideTitleBar = true,
                            IsResizable = false,
                            BaseFontSize = (14 * _scale),
                            Header1FontSize = (18 * _scale),
                            ScaleFactor = _scale,
                            FontFamily = new FontFamily("Segoe UI Variable")
                        };
                    break;
                // Same values as the APP_PACK profile except for the accent colour and a tint
                // opacity of 0.8.
                case APP_UUID_DALVATRO:
                    _application = APPLICATION.DALVATRO;
                    _scale = 1.0;
                    ImageOriginalWidth = 1400;
                    ImageOriginalHeight = 800;
                    ImageDownSamplingFactor = 1.5;
                    OS_Scaling = AllMonitors[primaryFlagIndex].ScalePercent / 100.0;
                    _finalWidth = (int)((ImageOriginalWidth / ImageDownSamplingFactor) * OS_Scaling);
                    _finalHeight = (int)((ImageOriginalHeight / ImageDownSamplingFactor) * OS_Scaling);
                    _uiTheme.HeroImage.Source = LauncherEngine.LoadEmbeddedImage("Bravitra.ApplicationLauncher.Assets.Embedded.SplashScreenLauncher.png");
                    _uiTheme.ContentAreaFraction = 0.45;
                    _uiTheme.windowTheme =
                        new StarTheme()
                        {
                            ElementTheme = ElementTheme.Dark,
                            MicaKind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base,
                            BackdropTheme = Microsoft.UI.Composition.SystemBackdrops.SystemBackdropTheme.Dark,
                            TintColorStart = Windows.UI.Color.FromArgb(0, 0, 120, 215),
                            TintColorMiddle = Windows.UI.Color.FromArgb(22, 0, 120, 215),
                            TintColorEnd = Windows.UI.Color.FromArgb(145, 0, 120, 215),
                            AccentColor1 = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 165, 225, 255)),
                            TintOpacity = 0.8,
                            WindowWidth = _finalWidth,
                            WindowHeight = _finalHeight,
                            CenterOnLaunch = true,
                            HideTitleBar = true,
                            IsResizable = false,
                            BaseFontSize = (14 * _scale),
                            Header1FontSize = (18 * _scale),
                            ScaleFactor = _scale,
                            FontFamily = new FontFamily("Segoe UI Variable")
                        };
                    break;
                // Uses its own splash resource and is the only profile that also sets the company
                // and product logo images.
                case APP_UUID_ANLIVA_DBS:
                    _application = APPLICATION.ANLIVA_DBS;
                    _scale = 1.0;
                    ImageOriginalWidth = 1400;
                    ImageOriginalHeight = 800;
                    ImageDownSamplingFactor = 1.5;
                    OS_Scaling = AllMonitors[primaryFlagIndex].ScalePercent / 100.0;
                    _finalWidth = (int)((ImageOriginalWidth / ImageDownSamplingFactor) * OS_Scaling);
                    _finalHeight = (int)((ImageOriginalHeight / ImageDownSamplingFactor) * OS_Scaling);
                    _uiTheme.HeroImage.Source = LauncherEngine.LoadEmbeddedImage("Bravitra.ApplicationLauncher.Resources.ANLIVA-DBS-Splash.png");
                    _uiTheme.CompanyLogoImage.Source = LauncherEngine.LoadEmbeddedImage("Bravitra.ApplicationLauncher.Resources.image_bravitra_logo_2.png");
                    _uiTheme.ProductLogoImage.Source = LauncherEngine.LoadEmbeddedImage("Bravitra.ApplicationLauncher.Resources.image_PSI_logo_3.png");
                    _uiTheme.ContentAreaFraction = 0.45;
                    _uiTheme.windowTheme =
                        new StarTheme()
                        {
                            ElementTheme = ElementTheme.Dark,
                            MicaKind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base,
                            BackdropTheme = Microsoft.UI.Composition.SystemBackdrops.SystemBackdropTheme.Dark,
                            TintColorStart = Windows.UI.Color.FromArgb(0, 0, 120, 215),
                            TintColorMiddle = Windows.UI.Color.FromArgb(22, 0, 120, 215),
                            TintColorEnd = Windows.UI.Color.FromArgb(145, 0, 120, 215),
                            AccentColor1 = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 227, 119, 94)),
                            TintOpacity = 0.8,
                            WindowWidth = _finalWidth,
                            WindowHeight = _finalHeight,
                            CenterOnLaunch = true,
                            HideTitleBar = true,
                            IsResizable = false,
                            BaseFontSize = (14 * _scale),
                            Header1FontSize = (18 * _scale),
                            ScaleFactor = _scale,
                            FontFamily = new FontFamily("Segoe UI Variable")
                        };
                    break;
                // Any other MainAppUUID, including the empty default left when no metadata
                // supplied one, ends initialization with this exception.
                default:
                    throw new Exception("LauncherAppManager cannot specialize for unknown application UUID: " + MainAppUUID);
            }
        }
        /// <summary>
        /// Row shape of the install-index JSON; Version and BuildMode are stored as text, so a
        /// malformed version survives reading and becomes 0.0 only in GetInstallHistoryAsync.
        /// </summary>
        public sealed record InstallRow(string Version, string BuildMode, DateTime InstalledUtc);
    }
}
