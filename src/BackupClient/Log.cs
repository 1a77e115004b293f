/*
 * Writes a line stamped with the local time and the level to the console, then appends it to
 * BackupClient.log in the folder named by the registry's log path value, unless that value reads
 * "N/A".
 */
using System;
using System.IO;
using BackupClient.ClientCommand;

namespace BackupClient
{
    public static class Log
    {
        public const string FILE_NAME = "BackupClient.log";

        public static bool bEnableLog = true;

        public static void writeOutLog(string message, bool bImportant, bool bEnabled, int iLevel)
        {
            // A false bEnabled skips both the console and the file; Program passes Log.bEnableLog
            // here.
            if (!bEnabled)
            {
                return;
            }

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + iLevel + "] " + message;
            Console.WriteLine(line);

            string logPath = Command.GetRegistryValue(Constants.LOG_PATH_KEY);
            if (logPath != "N/A")
            {
                File.AppendAllText(Path.Combine(logPath, FILE_NAME), line + Environment.NewLine);
            }
        }
    }
}
