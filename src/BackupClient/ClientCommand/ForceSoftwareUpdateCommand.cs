/*
 * Downloads and launches a client installer that matches the machine's processor architecture,
 * then checks through registry timestamps whether the install took effect. ParseOptions takes the
 * x86 and x64 URL fragments from XML. Perform picks one fragment via GetPlatform, fills in
 * encrypted credentials and streams the response to a uniquely named .exe in the temporary
 * location. It then records LastUpdated, UpdateGuid and InstallerPath in the Commands subkey
 * before handing the file to the installer. CheckUpdateSuccessful compares that recorded time with
 * the client's own LastUpdated value; on success it deletes the installer file and then the three
 * registry values.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;
using System.Threading;
using System.Web;
using System.Runtime.InteropServices;

namespace BackupClient.ClientCommand
{
    public class ForceSoftwareUpdateCommand : Command
    {
        #region Enums

        /// <summary>
        /// Unknown makes Perform throw instead of choosing an installer.
        /// </summary>
        public enum Platform
        {
            X86,
            X64,
            Unknown
        }

        #endregion

        #region DLL Imports

        /// <summary>
        /// GetNativeSystemInfo reports the real processor architecture even for a 32-bit process on
        /// 64-bit Windows, where GetSystemInfo would report x86.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32.dll", SetLastError = false)]
        internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        #endregion

        #region Constants

        /// <summary>
        /// Windows processor architecture codes; GetPlatform compares them with
        /// SYSTEM_INFO.wProcessorArchitecture.
        /// </summary>
        internal const UInt16 PROCESSOR_ARCHITECTURE_INTEL = 0;
        internal const UInt16 PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const UInt16 PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const UInt16 PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

        #endregion

        #region Structures

        /// <summary>
        /// Field order and widths mirror the native SYSTEM_INFO structure that the kernel32 calls
        /// fill in. The default sequential layout depends on this order, so no field may be
        /// reordered or retyped. The IntPtr and UIntPtr fields keep the size right in both 32-bit
        /// and 64-bit processes.
        /// </summary>
        internal struct SYSTEM_INFO 
        {
                    public UInt16 wProcessorArchitecture;
                    public UInt16 wReserved;
                    public UInt32 dwPageSize;
                    public IntPtr lpMinimumApplicationAddress;
                    public IntPtr lpMaximumApplicationAddress;
                    public UIntPtr dwActiveProcessorMask;
                    public UInt32 dwNumberOfProcessors;
                    public UInt32 dwProcessorType;
                    public UInt32 dwAllocationGranularity;
                    public UInt16 wProcessorLevel;
                    public UInt16 wProcessorRevision;
         };

        #endregion

        #region Properties

        /// <summary>
        /// URL fragments that Perform later appends to DownloadClientLink after replacing the
        /// placeholders; both stay null until ParseOptions sets them.
        /// </summary>
        private string m_x64Path;
        private string m_x86Path;

        public override CommandEnum CommandType
        {
            get
            {
                return CommandEnum.ForceSoftwareUpdateCommand;
            }
        }

        public string X86Path
        {
            get { return m_x86Path; }
            set { m_x86Path = value; }
        }

        public string X64Path
        {
            get { return m_x64Path; }
            set { m_x64Path = value; }
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Works only from registry values, so it does not depend on what this instance did
        /// earlier; Guid is reloaded from UpdateGuid before Successful logs it. If the Commands
        /// subkey holds no LastUpdated, the method does nothing. Any parse or registry failure is
        /// logged and swallowed.
        /// </summary>
        public void CheckUpdateSuccessful() {

            try {

                string lastUpdateBackupTime = Command.GetRegistryValue("LastUpdated", Constants.COMMAND_REGISTRY_PATH);

                if (lastUpdateBackupTime != "N/A") {

                    Log.writeOutLog(Global.returnError("Got the last backup heartbeat update time: " + lastUpdateBackupTime), false, Log.bEnableLog, 0);

                    // Convert.ToDateTime parses with the current culture; Perform wrote this value
                    // in yyyy-MM-dd HH:mm:ss form.
                    DateTime backupTime = Convert.ToDateTime(lastUpdateBackupTime);

                    string lastUpdateClientTime = Command.GetRegistryValue("LastUpdated");
                    // Parentheses are removed before parsing, so a value such as (yyyy-MM-dd
                    // HH:mm:ss) parses the same as the bare form.
                    lastUpdateClientTime = lastUpdateClientTime.Replace("(", "").Replace(")", "");

                    Log.writeOutLog(Global.returnError("Got the last client update time: " + lastUpdateClientTime), false, Log.bEnableLog, 0);

                    DateTime clientTime = Convert.ToDateTime(lastUpdateClientTime);

                    // The update counts as applied only if the client recorded an update later
                    // than the timestamp Perform stored; an equal or earlier time counts as not
                    // applied.
                    if (clientTime > backupTime) {

                        Guid = Command.GetRegistryValue("UpdateGuid", Constants.COMMAND_REGISTRY_PATH);

                        Log.writeOutLog(Global.returnError("Success, software update was applied correctly"), true, Log.bEnableLog, 0);

                        Successful();

                        // WE DELETE WHEN ROBOBACK IS MARKED AS SUCCESSFUL.
                        DeleteInstallerFile();
                        // This must run after DeleteInstallerFile, which still reads InstallerPath
                        // from the registry to find the file.
                        DeleteRegistry();

                    }
                    else
                    {
                        Log.writeOutLog(Global.returnError("Error, software update was not applied correctly (Executed Time: " + 
                            backupTime + " Client Last Updated Time: " + clientTime + ")"), true, Log.bEnableLog, 1);
                    }
                }
            }
            catch (Exception e) {
                Log.writeOutLog(Global.returnError("Error, checking if software update was successfull", e), true, Log.bEnableLog, 1);
            }
        }

        #endregion

        #region Internal/Private Methods

        /// <summary>
        /// Removes the three values Perform wrote; DeleteRegistryValue ignores any that are already
        /// missing.
        /// </summary>
        private void DeleteRegistry()
        {
            Log.writeOutLog(Global.returnError("Deleting registry keys for the last update"), false, Log.bEnableLog, 0);

            DeleteRegistryValue("LastUpdated");
            DeleteRegistryValue("UpdateGuid");
            DeleteRegistryValue("InstallerPath");
        }

        private void DeleteInstallerFile()
        {
            try
            {
                Log.writeOutLog(Global.returnError("Sleep for one minute and then try to delete the temp installer file"), false, Log.bEnableLog, 0);
                
                Thread.Sleep(60000);
                
                  // Read after the one-minute wait, from the value Perform stored when it saved
                  // the download.
                  string fileLocation = GetRegistryValue("InstallerPath", Constants.COMMAND_REGISTRY_PATH);
                  
                  // File.Delete does not throw for a file that does not exist; other failures are
                  // caught below and only logged.
                  File.Delete(fileLocation);
                
                Log.writeOutLog(Global.returnError("Success, deleted temp installer file correctly"), false, Log.bEnableLog, 0);

            }
            catch (Exception e)
            {
                Log.writeOutLog(Global.returnError("Error, deleting the temporary update file from disk", e), true, Log.bEnableLog, 1);
            }

        }

        /// <summary>
        /// Reads nodes whose name attribute is x86 or x64 and takes their value attribute; other
        /// nodes are skipped, and a repeated name overwrites the earlier value. A matching node
        /// without a value attribute throws, which stops parsing of the later nodes and is only
        /// logged.
        /// </summary>
        public override void ParseOptions(XmlNodeList nodes)
        {
            try
            {

                foreach (XmlNode n in nodes)
                {
                    if (n.Attributes["name"] != null)
                    {
                        string name = n.Attributes["name"].Value;

                        if (name == "x86")
                        {
                            X86Path = n.Attributes["value"].Value;
                        }
                        else if (name == "x64")
                        {
                            X64Path = n.Attributes["value"].Value;
                        }
                    }
                }


                Log.writeOutLog(Global.returnError("Success, parsed xml options correctly"), false, Log.bEnableLog, 0);

            }
            catch (Exception e)
	        {
                Log.writeOutLog(Global.returnError("Error, parsing the options from the xml list", e), true, Log.bEnableLog, 1);

            }
        }


        /// <summary>
        /// Every path that completes returns false. Success is marked instead by
        /// CheckUpdateSuccessful calling Successful, so Execute does not report it a second time.
        /// An unknown architecture or an empty URL fragment throws out to Execute.
        /// </summary>
        protected override bool Perform()
        {
            bool successful = false;

            Platform architecture = GetPlatform();

            if (architecture == Platform.Unknown)
            {
                Log.writeOutLog(Global.returnError("Error, unable to determine operating system architecture."), false, Log.bEnableLog, 1);
                throw new Exception("Unable to determine operating system architecture.");
            }

            string uriAddress = "";

            // IA64 also counts as X64 here and gets the x64 fragment; any other architecture that
            // reaches this point uses the x86 fragment.
            if (architecture == Platform.X64)
            {
                uriAddress = X64Path;
            }
            else 
            {
                uriAddress = X86Path;
            }

            Log.writeOutLog(Global.returnError("The uri path that it's going to use is " + uriAddress), false, Log.bEnableLog, 0);

            if (!string.IsNullOrEmpty(uriAddress))
            {
                // Credentials are Blowfish-encrypted with EncryptionKey and URL-encoded before
                // substitution. For example, a fragment ?u=%%username%%&p=%%password%% has both
                // placeholders replaced, and then DownloadClientLink is put in front of it.
                string encryptedUsername = HttpUtility.UrlEncode(Blowfish.EnCrypts(Username, EncryptionKey));
                string encryptedPassword = HttpUtility.UrlEncode(Blowfish.EnCrypts(Password, EncryptionKey));
                uriAddress = uriAddress.Replace("%%username%%", encryptedUsername);
                uriAddress = uriAddress.Replace("%%password%%", encryptedPassword);
                uriAddress = DownloadClientLink + uriAddress;

                string downloadLocation = GetRegistryValue("temporaryLocation");

                // Each run writes to a new name such as <temporaryLocation>\\<new guid>.exe;
                // AddSlash adds the separator only when it is needed.
                downloadLocation = Command.AddSlash(downloadLocation) + System.Guid.NewGuid().ToString() + ".exe";

                Log.writeOutLog(Global.returnError("The update file that we are going to use: " + downloadLocation), false, Log.bEnableLog, 0);

                try
                {
                    Log.writeOutLog(Global.returnError("Creating the web request"), false, Log.bEnableLog, 0);

                    WebRequest request = WebRequest.Create(uriAddress);
                    request.Method = "GET";
                    
                    Log.writeOutLog(Global.returnError("Success, created the web request"), false, Log.bEnableLog, 0);

                    byte[] buffer = new byte[16384];

                    WebResponse response = request.GetResponse();


                    Log.writeOutLog(Global.returnError("Success, got the web response"), false, Log.bEnableLog, 0);

                    // The content type must match exactly; any other value, including one with
                    // extra parameters, is treated as not being an installer.
                    if (response.ContentType == "application/octet-stream")
                    {
                        Log.writeOutLog(Global.returnError("Success, content type returned is application/octet-stream"), false, Log.bEnableLog, 0);

                        Stream stream = response.GetResponseStream();

                        Log.writeOutLog(Global.returnError("Success, got the response stream"), false, Log.bEnableLog, 0);

                        FileStream fileStream = null;
                        try
                        {

                            fileStream = File.Create(downloadLocation, 16384);

                            int bytesRead;

                            // Copies the response in 16384-byte chunks until Read returns 0, which
                            // marks the end of the stream.
                            while ((bytesRead = stream.Read(buffer, 0, 16384)) != 0)
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                            }

                            response.Close();
                            fileStream.Close();
                            fileStream.Dispose();

                            Log.writeOutLog(Global.returnError("Success, created the installer file"), false, Log.bEnableLog, 0);

                            successful = true;
                        }

                        catch (Exception e)
                        {
                            // A failed write leaves successful false, so nothing is written to the
                            // registry and no install is attempted.
                            Log.writeOutLog(Global.returnError("Error, can't create the file", e), true, Log.bEnableLog, 0);
                            response.Close();
                            if (fileStream != null)
                            {
                                fileStream.Close();
                            }

                        }

                        if (successful)
                        {


                            // CheckUpdateSuccessful later compares this timestamp with the
                            // client's own LastUpdated. All three values are written before the
                            // install starts, so the check and the cleanup can find them.
                            CreateRegistryValue("LastUpdated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            CreateRegistryValue("UpdateGuid", Guid);
                            CreateRegistryValue("InstallerPath", downloadLocation);

                            Log.writeOutLog(Global.returnError("Success, downloaded the software update"), false, Log.bEnableLog, 0);

                            Thread.Sleep(5000);

                            // The check runs only when InstallClient returns true; otherwise the
                            // three registry values stay in place.
                            if (ProcessCommand.InstallClient(downloadLocation))
                            {
                                CheckUpdateSuccessful();
                            }

                        }
                    }
                    else
                    {
                        Log.writeOutLog(Global.returnError("Error, Web request did not return an installer"), true, Log.bEnableLog, 1);
                        response.Close();
                        // This exception is caught by the outer handler just below and logged a
                        // second time, so it does not reach Execute.
                        throw new Exception("Web request did not return an installer");
                    }
                }
                catch (Exception e)
                {
                    Log.writeOutLog(Global.returnError("Error downloading the software update", e), true, Log.bEnableLog, 1);
                }
            }
            else
            {
                // Reached when the fragment for the detected architecture is empty, for example
                // when no x64 node was parsed on a 64-bit machine.
                Log.writeOutLog(Global.returnError("Error, WebOperator URL links are not specifed in general settings"), true, Log.bEnableLog, 1);
                throw new Exception("WebOperator URL links are not specifed in general settings");
            }

            return false;
        }

        public static Platform GetPlatform()
        {

            SYSTEM_INFO sysInfo = new SYSTEM_INFO();

            try
            {

                Log.writeOutLog(Global.returnError("Checking platform Architecture"), false, Log.bEnableLog, 0);

                // GetNativeSystemInfo exists only from Windows version 5.1 on, so older versions
                // fall back to GetSystemInfo.
                if (Environment.OSVersion.Version.Major > 5 || (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
                {
                    GetNativeSystemInfo(ref sysInfo);
                }
                else
                {
                    GetSystemInfo(ref sysInfo);
                }

                // Codes 6 and 9 map to X64 and 0 maps to X86; every other value, including 0xffff,
                // maps to Unknown.
                switch (sysInfo.wProcessorArchitecture)
                {
                    case PROCESSOR_ARCHITECTURE_IA64:
                    case PROCESSOR_ARCHITECTURE_AMD64:
                        return Platform.X64;

                    case PROCESSOR_ARCHITECTURE_INTEL:
                        return Platform.X86;

                    default:
                        return Platform.Unknown;
                }

            }
            catch (Exception e)
            {
                // Any failure, such as the native call being unavailable, is logged and reported
                // as Unknown, which makes Perform throw.
                Log.writeOutLog(Global.returnError("Error, checking platform Architecture", e), false, Log.bEnableLog, 1);
                
                return Platform.Unknown;
            }
        }

        #endregion
    }
}
