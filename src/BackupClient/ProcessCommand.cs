using System.Diagnostics;

namespace BackupClient
{
    public static class ProcessCommand
    {
        // Runs the installer silently, waits for it, and gives true when it exits with 0.
        public static bool InstallClient(string path)
        {
            ProcessStartInfo info = new ProcessStartInfo(path, "/quiet");
            // Without the shell, path must be an executable. It is started directly with /quiet as
            // its arguments.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
