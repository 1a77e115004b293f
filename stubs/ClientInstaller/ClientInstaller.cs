// Stand-in for the ROBOBAK client's installer: a plain program that leaves in the registry what the real setup
// leaves: the client's LastUpdated under HKLM\SOFTWARE\BraleZo\ROBOBAK as "(yyyy-MM-dd HH:mm:ss)", and on a
// first install its temporaryLocation, DataPath and LogPath, as folders under the install folder (the
// argument other than /quiet; by default the common application data folder's BraleZo/ROBOBAK).
using System;
using System.IO;
using Microsoft.Win32;

namespace StandIns
{
    public static class ClientInstaller
    {
        public static int Main(string[] args)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BraleZo", "ROBOBAK");
            foreach (string arg in args)
            {
                if (arg != "/quiet")
                {
                    folder = Path.GetFullPath(arg);
                }
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\BraleZo\\ROBOBAK"))
            {
                if (key.GetValue("temporaryLocation") == null)
                {
                    key.SetValue("temporaryLocation", Directory.CreateDirectory(Path.Combine(folder, "Temp")).FullName);
                    key.SetValue("DataPath", Directory.CreateDirectory(Path.Combine(folder, "Data")).FullName);
                    key.SetValue("LogPath", Directory.CreateDirectory(Path.Combine(folder, "Log")).FullName);
                }
                key.SetValue("LastUpdated", DateTime.Now.ToString("(yyyy-MM-dd HH:mm:ss)"));
                Console.WriteLine("ROBOBAK client installed: " + key.GetValue("LastUpdated"));
            }
            return 0;
        }
    }
}
