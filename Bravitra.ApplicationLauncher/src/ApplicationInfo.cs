/*
 * Holds the launcher's own metadata and the main application's metadata as string values in one
 * dictionary with a fixed key set. It keeps typed mirrors (Version, BuildMode, application type)
 * in sync with some of those strings. Setting a version, build mode or main-app UUID, through its
 * property or through SetValue with the matching key, parses the text into the private field that
 * the typed property returns. Setting a typed property writes its text form back through the
 * string setter. GetValue, SetValue and GetAllInfo give keyed access to the same dictionary the
 * named properties use, while update policies and launcher mode stay outside it.
 */
using Bravitra.Utilities.DataTypes;
using System.Text.Json;

namespace Bravitra.ApplicationLauncher
{
    public class ApplicationInfo
    {

        /// <summary>
        /// Plain auto-properties kept outside the dictionary, so GetAllInfo and SetValue never see
        /// them; each starts at the value shown.
        /// </summary>
        public UpdatePolicy UpdatePolicyLauncher { get; set; } = UpdatePolicy.ONLY_IF_NEWER;
        public UpdatePolicy UpdatePolicyMainApp { get; set; } = UpdatePolicy.ONLY_IF_NEWER;
        public LauncherMode ExecutionModeLauncher { get; set; } = LauncherMode.SPLASH_UPDATE_LAUNCHER_LOGIN_UPDATE_APP;


        // Application UUID's
        //
        public const string LAUNCHER_ID = "412f37f3-d068-4564-be52-2924275ed7f0";
        /// <summary>
        /// The MainAPPUUID setter compares against these main-app UUID constants, with exact,
        /// case-sensitive string equality, to pick MainApplicationType; any other UUID maps to NA.
        /// </summary>
        public const string APP_ID_PSI = "524979a3-8565-48d1-ae18-101555e498c5";
        public const string APP_ID_ANLIVA_DBS = "223e4567-e89b-12d3-a456-426614174001";

        /// <summary>
        /// Typed launcher version, starting at 0.0 from the parameterless Version constructor; the
        /// VersionString setter replaces it whenever it receives non-empty text.
        /// </summary>
        private Version _version = new Version();
        private BuildMode _buildMode = BuildMode.NA;

        /// <summary>
        /// Null until a main-app version is parsed or assigned; IsMainAppInstalled reports exactly
        /// whether this is still null.
        /// </summary>
        private Version _versionMainApp = null;
        private BuildMode _buildModeMainApp = BuildMode.NA;
        /// <summary>
        /// Only the MainAPPUUID setter changes this, and MainApplicationType reads it.
        /// </summary>
        private APPLICATION_TYPE _applicationMainApp = APPLICATION_TYPE.NA;


        // Defining the app info keys
        public static readonly string AppInfo_KEY_AppIdentifier = "Identifier";
        /// <summary>
        /// These strings are both the dictionary keys and the keys accepted by SetValue and
        /// GetValue; renaming one also changes the key name that appears in GetAllInfo output.
        /// </summary>
        public static readonly string AppInfo_KEY_Name = "Name";
        public static readonly string AppInfo_KEY_BuildMode = "BuildMode";
        public static readonly string AppInfo_KEY_UUID = "UUID";
        public static readonly string AppInfo_KEY_Version = "Version";
        public static readonly string AppInfo_KEY_Author = "Author";

        public static readonly string AppInfo_KEY_MainAppIdentifier = "MainAppIdentifier";
        public static readonly string AppInfo_KEY_MainAppName = "MainAppName";
        public static readonly string AppInfo_KEY_MainAppVersion = "MainAppVersion";
        public static readonly string AppInfo_KEY_MainAppBuildMode = "MainAppBuildMode";
        public static readonly string AppInfo_KEY_MainAppUUID = "MainAppUUID";

        public static readonly string AppInfo_KEY_MainAppNameLong = "MainAppNameLong";
        public static readonly string AppInfo_KEY_MainAppNameDesc = "MainAppNameDesc";
       
        public static readonly string AppInfo_KEY_MainAppExe = "MainAppExe";
        public static readonly string AppInfo_KEY_MainAppAuthor = "MainAppAuthor";
        public static readonly string AppInfo_KEY_BaseUrl = "BaseUrl";

        public static readonly string AppInfo_KEY_ApplicationManagementPlatformVersion = "ApplicationManagementPlatformVersion";
        public static readonly string AppInfo_KEY_ApplicationManagementGateway = "ApplicationManagementGateway";
        public static readonly string AppInfo_KEY_ApplicationManagementS3BucketPath = "S3BucketsPath";
        public static readonly string AppInfo_KEY_AuthenticationUrl = "AuthenticationUrl";
        public static readonly string AppInfo_KEY_AuthenticationClientSecret = "AuthenticationClientSecret";

        /// <summary>
        /// Every key is inserted here with an empty value, and nothing in the class adds or removes
        /// keys: SetValue only overwrites existing ones and each property uses a fixed key. As a
        /// result, the property getters' direct indexing cannot hit a missing key.
        /// </summary>
        private Dictionary<string, string> AppInfo = new Dictionary<string, string>
        {
            { AppInfo_KEY_AppIdentifier, string.Empty },
            { AppInfo_KEY_Name, string.Empty },
            { AppInfo_KEY_BuildMode, string.Empty },
            { AppInfo_KEY_Author, string.Empty },
            { AppInfo_KEY_UUID, string.Empty },
            { AppInfo_KEY_Version, string.Empty },

            { AppInfo_KEY_MainAppIdentifier, string.Empty },
            { AppInfo_KEY_MainAppName, string.Empty },
            { AppInfo_KEY_MainAppVersion, string.Empty },
            { AppInfo_KEY_MainAppBuildMode, string.Empty },
            { AppInfo_KEY_MainAppNameDesc, string.Empty },
            { AppInfo_KEY_MainAppUUID, string.Empty },
            { AppInfo_KEY_MainAppNameLong, string.Empty },

            { AppInfo_KEY_MainAppExe, string.Empty },
            { AppInfo_KEY_MainAppAuthor, string.Empty },
            { AppInfo_KEY_BaseUrl, string.Empty },
            { AppInfo_KEY_ApplicationManagementPlatformVersion, string.Empty },
            { AppInfo_KEY_ApplicationManagementGateway, string.Empty },
            { AppInfo_KEY_ApplicationManagementS3BucketPath, string.Empty },
            { AppInfo_KEY_AuthenticationUrl, string.Empty },
            { AppInfo_KEY_AuthenticationClientSecret, string.Empty },
        };

        public List<(string Key, string Value)> GetAllInfo()
        {
            // Copies the pairs into a new list, so callers get a snapshot in the dictionary's
            // enumeration order; later changes to this object do not alter it, and editing the
            // list does not write back.
            var entries = AppInfo.ToList();
            var result = entries.Select(kvp => (kvp.Key, kvp.Value)).ToList();
            return result;
        }

        public bool IsMainAppInstalled()
        {
            // Becomes true after a non-empty MainAPPVersionString, a MainAPPVersion assignment, or
            // SetValue with the MainAppVersion key.
            return _versionMainApp != null;
        }

        public void SetValue(string key, string value)
        {
            // Unknown keys are ignored without error. For a known key the raw text is stored
            // first, and then for five keys the matching property setter also runs so its typed
            // mirror follows. Example: SetValue("Version", "1.2.3+7") stores "1.2.3+7" and sets
            // Version to 1.2.3. With an empty value the version setters skip parsing, so the
            // dictionary holds "" while the typed version keeps its previous value.
            if (AppInfo.ContainsKey(key))
            {
                AppInfo[key] = value;
                if (key == AppInfo_KEY_MainAppUUID) MainAPPUUID = value;
                if (key == AppInfo_KEY_Version) VersionString = value;
                if (key == AppInfo_KEY_MainAppVersion) MainAPPVersionString = value;
                // The build-mode keys go through the string setters, which store the same text
                // again and map it to DEV, BETA or PROD.
                if (key == AppInfo_KEY_BuildMode) BuildModeString = value;
                if (key == AppInfo_KEY_MainAppBuildMode) BuildModeStringMainAPP = value;
            }
        }

        public string GetValue(string key)
        {
            // A missing key returns an empty string, which looks the same as a known key that was
            // never set.
            if (AppInfo.ContainsKey(key))
            {
                return AppInfo[key];
            }
            else
                return string.Empty;
        }

        public string AppIdentifier
        {
            get
            {
                return AppInfo[AppInfo_KEY_AppIdentifier];
            }
            set
            {
                AppInfo[AppInfo_KEY_AppIdentifier] = value;
            }
        }

        public string AppIdentifierMainAPP
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppIdentifier];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppIdentifier] = value;
            }
        }

        /// <summary>
        /// Read-only; it changes only when MainAPPUUID is set.
        /// </summary>
        public APPLICATION_TYPE MainApplicationType
        {
            get
            {
                return _applicationMainApp;
            }
        }

        public string VersionString
        {
            get
            {
                return AppInfo[AppInfo_KEY_Version];
            }
            set
            {
                // Null or empty text is ignored, leaving both the stored string and _version as
                // they were. Otherwise the whole text, build suffix included, is stored, but only
                // the part before the first '+' is parsed. Text that Version cannot parse, such as
                // "abc" or "1", throws from the Version constructor after the string has already
                // been stored.
                if (!string.IsNullOrEmpty(value))
                {
                    AppInfo[AppInfo_KEY_Version] = value;

                    var v = value?.Split('+')[0]; // Remove build information, if availabe. E.g: '1.0.41+4' => '1.0.41'
                    _version = new Version(v);
                }
            }
        }

        public Version Version
        {
            get
            {
                return _version;
            }
            set
            {
                // The typed value is set first, then its ToString text goes through VersionString,
                // which parses it again into an equal Version; e.g. 2.1.0 is stored as "2.1.0",
                // with no build suffix.
                _version = value;
                VersionString = _version.ToString();
            }
        }

        public string MainAPPVersionString
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppVersion];
            }
            set
            {
                // Same rules as VersionString: empty input is ignored, the full text is stored,
                // and the part before '+' is parsed. A successful parse is what makes
                // IsMainAppInstalled return true.
                if (!string.IsNullOrEmpty(value))
                {
                    AppInfo[AppInfo_KEY_MainAppVersion] = value;

                    var v = value?.Split('+')[0]; // Remove build information, if availabe. E.g: '1.0.41+4' => '1.0.41'
                    _versionMainApp = new Version(v);
                }
            }
        }

        /// <summary>
        /// Writes and parses the value through BuildModeStringMainAPP; a null or empty value is
        /// ignored.
        /// </summary>
        public string MainAPPBuildModeString
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppBuildMode];
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    BuildModeStringMainAPP = value;
                }
            }
        }



        public Version MainAPPVersion
        {
            get
            {
                return _versionMainApp;
            }
            set
            {
                // The assigned Version is stored and then re-parsed from its text through
                // MainAPPVersionString, which replaces the field with an equal instance.
                _versionMainApp = value;
                MainAPPVersionString = _versionMainApp.ToString();
            }
        }

        public BuildMode BuildMode
        {
            get
            {
                return _buildMode;
            }
            set
            {
                // The enum's text goes through BuildModeString, which sets _buildMode again. DEV
                // and BETA round-trip, while every other member, NA included, reads back as PROD.
                _buildMode = value;
                BuildModeString = value.ToString();
            }
        }

        public string BuildModeString
        {
            get
            {
                return AppInfo[AppInfo_KEY_BuildMode];
            }
            set
            {
                AppInfo[AppInfo_KEY_BuildMode] = value;
                // Matching is case-insensitive, and only "dev" and "beta" are recognised; any
                // other text, empty included, becomes PROD. Example: "Beta" gives BETA and
                // "release" gives PROD. The raw text is stored unchanged.
                switch (value.ToLower())
                {
                    case "dev":
                        _buildMode = BuildMode.DEV;
                        break;
                    case "beta":
                        _buildMode = BuildMode.BETA;
                        break;
                    default:
                        _buildMode = BuildMode.PROD;
                        break;
                }
            }
        }

        public BuildMode BuildModeMainAPP
        {
            get
            {
                return _buildModeMainApp;
            }
            set
            {
                // As with BuildMode, the string setter re-derives the field, so only DEV and BETA
                // survive the round trip; other members become PROD.
                _buildModeMainApp = value;
                BuildModeStringMainAPP = value.ToString();
            }
        }

        public string BuildModeStringMainAPP
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppBuildMode];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppBuildMode] = value;
                // Same mapping as BuildModeString, applied to the main-app build mode.
                switch (value.ToLower())
                {
                    case "dev":
                        _buildModeMainApp = BuildMode.DEV;
                        break;
                    case "beta":
                        _buildModeMainApp = BuildMode.BETA;
                        break;
                    default:
                        _buildModeMainApp = BuildMode.PROD;
                        break;
                }
            }
        }

        public string Name
        {
            get
            {
                return AppInfo[AppInfo_KEY_Name];
            }
            set
            {
                AppInfo[AppInfo_KEY_Name] = value;
            }
        }

        public string UUID
        {
            get
            {
                return AppInfo[AppInfo_KEY_UUID];
            }
            set
            {
                AppInfo[AppInfo_KEY_UUID] = value;
            }
        }

        public string MainAPPUUID
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppUUID];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppUUID] = value;

                // This also fixes MainApplicationType; a null UUID, an unmatched UUID or any
                // difference in letter case yields NA.
                switch(value)
                {
                    case APP_ID_PSI:
                        _applicationMainApp = APPLICATION_TYPE.PSI;
                        break;
                    case APP_ID_ANLIVA_DBS:
                        _applicationMainApp = APPLICATION_TYPE.ANLIVA_DBS;
                        break;
                    default:
                        _applicationMainApp = APPLICATION_TYPE.NA;
                        break;
                 }
            }
        }

        public string MainAPPExe
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppExe];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppExe] = value;
            }
        }

        public string MainAPPName
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppName];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppName] = value;
            }
        }

        public string MainAPPNameLong
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppNameLong];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppNameLong] = value;
            }
        }

        public string MainAPPNameDec
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppNameDesc];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppNameDesc] = value;
            }
        }


        public string MainAPPNameAuthor
        {
            get
            {
                return AppInfo[AppInfo_KEY_MainAppAuthor];
            }
            set
            {
                AppInfo[AppInfo_KEY_MainAppAuthor] = value;
            }
        }


        public string MainAppCopyRight
        {
            get
            {
                // Built on each read from the current local year and the stored main-app author;
                // with no author set, the name part is empty.
                return $"© {DateTime.Now.Year} {AppInfo[AppInfo_KEY_MainAppAuthor]} All rights reserved.";
            }
        }

        public string BaseUrl
        {
            get
            {
                return AppInfo[AppInfo_KEY_BaseUrl];
            }
            set
            {
                AppInfo[AppInfo_KEY_BaseUrl] = value;
            }
        }

        public string ApplicationManagementPlatformVersion
        {
            get
            {
                return AppInfo[AppInfo_KEY_ApplicationManagementPlatformVersion];
            }
            set
            {
                AppInfo[AppInfo_KEY_ApplicationManagementPlatformVersion] = value;
            }
        }

        public string ApplicationManagementGateway
        {
            get
            {
                return AppInfo[AppInfo_KEY_ApplicationManagementGateway];
            }
            set
            {
                AppInfo[AppInfo_KEY_ApplicationManagementGateway] = value;
            }
        }

        public string ApplicationManagementS3BucketPath
        {
            get
            {
                return AppInfo[AppInfo_KEY_ApplicationManagementS3BucketPath];
            }
            set
            {
                AppInfo[AppInfo_KEY_ApplicationManagementS3BucketPath] = value;
            }
        }


        public string AuthenticationUrl
        {
            get
            {
                return AppInfo[AppInfo_KEY_AuthenticationUrl];
            }
            set
            {
                AppInfo[AppInfo_KEY_AuthenticationUrl] = value;
            }
        }


        public string AuthenticationClientSecret
        {
            get
            {
                return AppInfo[AppInfo_KEY_AuthenticationClientSecret];
            }
            set
            {
                AppInfo[AppInfo_KEY_AuthenticationClientSecret] = value;
            }
        }
    }
}
