using BackupClient.ClientConfigurationFiles;
using Microsoft.Win32;


namespace BackupClient.ClientCommand
{
    public enum CommandEnum
    { KillStartBackupCommand = 1,
      ForceSoftwareUpdateCommand = 2,
      DeleteOldReports=3
    };

    public static class Constants
    {
        public const string CLIENT_REGISTRY_PATH = "BraleZo\\ROBOBAK";
        public const string COMMAND_REGISTRY_PATH = "Commands";
        public const string REPORT_PATH_KEY = "defaultLocalReportsPath";
        public const string DATA_PATH_KEY = "DataPath";
        public const string LOG_PATH_KEY = "LogPath";
        public const string LAST_UPDATED_KEY = "LastUpdated";
        public const string TEMP_PATH_KEY = "temporaryLocation";
    }
}
