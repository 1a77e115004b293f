/*
 * Defines the command kinds, the registry names and an abstract base class that concrete commands
 * extend. A command is filled in by ParseOptions from XML nodes and then run through Execute.
 * Execute calls the subclass's Perform, marks success only when it returns true, and logs any
 * exception instead of rethrowing it. Static helpers read values from the client's registry key
 * under HKEY_LOCAL_MACHINE, and write or delete values in its Commands subkey, so a command can
 * leave state there for a later check.
 */
using BackupClient.ClientConfigurationFiles;
using Microsoft.Win32;


namespace BackupClient.ClientCommand
{
    /// <summary>
    /// The numeric values are explicit; each concrete command returns one of these from
    /// CommandType, which also appears in log messages.
    /// </summary>
    public enum CommandEnum
    { KillStartBackupCommand = 1,
      ForceSoftwareUpdateCommand = 2,
      DeleteOldReports=3
    };

    public static class Constants
    {
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the registry helpers below prepend SOFTWARE\\ to it.
        /// </summary>
        public const string CLIENT_REGISTRY_PATH = "BraleZo\\ROBOBAK";
        /// <summary>
        /// Subkey under the client path; CreateRegistryValue and DeleteRegistryValue only ever work
        /// inside it.
        /// </summary>
        public const string COMMAND_REGISTRY_PATH = "Commands";
        public const string REPORT_PATH_KEY = "defaultLocalReportsPath";
        public const string DATA_PATH_KEY = "DataPath";
        public const string LOG_PATH_KEY = "LogPath";
        public const string LAST_UPDATED_KEY = "LastUpdated";
        public const string TEMP_PATH_KEY = "temporaryLocation";
    }
}

namespace BackupClient.ClientCommand
{
    public abstract class Command
    {
        #region Properties

        private string m_guid;
        /// <summary>
        /// Starts false and is set to true only by Successful; nothing in this class resets it.
        /// </summary>
        private bool m_successful;

        public abstract CommandEnum CommandType { get; }

        public string Guid
        {
            get { return m_guid; }
            set { m_guid = value; }
        }

        public bool IsSuccessful
        {
            get { return m_successful; }
        }

        /// <summary>
        /// Each of these credential and link properties calls GeneralSettings on every access
        /// instead of caching the value.
        /// </summary>
        protected string Username
        {
            get { return GeneralSettings.GetSetting("Username"); }
        }

        protected string Password
        {
            get { return GeneralSettings.GetSetting("Password"); }
        }

        protected string DownloadClientLink
        {
            get { return GeneralSettings.GetSetting("DownloadClientLink"); }
        }

        protected string EncryptionKey
        {
            get { return GeneralSettings.GetSetting("EncryptionKey"); }
        }

        #endregion

        #region Public Methods

        public abstract void ParseOptions(System.Xml.XmlNodeList nodes);

        public void Execute()
        {
            try
            {
                if (Perform())
                {
                    Successful();
                }
            }
            catch (System.Exception e)
            {
                // Exceptions from Perform end here, so Execute itself does not throw and
                // IsSuccessful stays false; error entries use level 1, success entries level 0.
                Log.writeOutLog(Global.returnError("Error, performing the command " + CommandType, e), true, Log.bEnableLog, 1);
            }
        }

        /// <summary>
        /// Public and callable outside Execute; ForceSoftwareUpdateCommand calls it after it has
        /// verified an install.
        /// </summary>
        public void Successful()
        {
            m_successful = true;
            Log.writeOutLog(Global.returnError("Success, command " + CommandType + " (" + Guid + ") was successful"), true, Log.bEnableLog, 0);
        }

        public static string GetRegistryValue(string name)
        {
            return GetRegistryValue(name, null);
        }

        /// <summary>
        /// Builds SOFTWARE\\&lt;client path&gt;, plus \\subKey when one is given, under
        /// HKEY_LOCAL_MACHINE. A missing key and a missing value both give the string N/A, which
        /// callers test for instead of null.
        /// </summary>
        public static string GetRegistryValue(string name, string subKey)
        {
            string path = "SOFTWARE\\" + Constants.CLIENT_REGISTRY_PATH + (subKey == null ? "" : "\\" + subKey);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "N/A" : value.ToString();
            }
        }

        public static void CreateRegistryValue(string name, string value)
        {
            // CreateSubKey opens the Commands key and creates it if it is absent, so the first
            // write also works when no earlier command has stored anything.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + Constants.CLIENT_REGISTRY_PATH + "\\" + Constants.COMMAND_REGISTRY_PATH))
            {
                key.SetValue(name, value);
            }
        }

        public static void DeleteRegistryValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\" + Constants.CLIENT_REGISTRY_PATH + "\\" + Constants.COMMAND_REGISTRY_PATH))
            {
                // Passing false means a value that does not exist is ignored instead of raising an
                // error, so repeated cleanup is harmless.
                key.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Appends the platform separator only when it is missing; for example C:\\Temp becomes
        /// C:\\Temp\\, while C:\\Temp\\ is returned unchanged.
        /// </summary>
        public static string AddSlash(string path)
        {
            return path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? path : path + System.IO.Path.DirectorySeparatorChar;
        }

        #endregion

        #region Internal/Private Methods

        protected abstract bool Perform();

        #endregion
    }
}
