/*
 * Drives the backup client in-process against a registry key and a temp folder built anew for each
 * test. The constructor points the key's paths at that folder and seeds LastUpdated. It also
 * writes GeneralSettings.xml with a username, password, encryption key and a download link on a
 * fixed local port. Dispose deletes the key. Tests then write a one-command file, call
 * Program.Main and check the exit code, the log and the registry. Every test rewrites the same key
 * and binds the same port, so they depend on running one at a time, as xUnit does within a class.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Xml;
using BackupClient.ClientCommand;
using Microsoft.Win32;
using Xunit;

public class BackupClientTests : IDisposable
{
    const string ClientKey = "SOFTWARE\\BraleZo\\ROBOBAK";
    const int Port = 18417;
    readonly string m_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public BackupClientTests()
    {
        // With false, DeleteSubKeyTree ignores a missing key, so a first run starts clean as well.
        Registry.LocalMachine.DeleteSubKeyTree(ClientKey, false);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClientKey))
        {
            key.SetValue("temporaryLocation", m_folder);
            key.SetValue("DataPath", m_folder);
            key.SetValue("LogPath", m_folder);
            key.SetValue("LastUpdated", "(2020-01-01 10:00:00)");
        }
        // DownloadClientLink points at Port, where each download test starts its own HTTP
        // listener.
        File.WriteAllText(Path.Combine(m_folder, "GeneralSettings.xml"),
            "<GeneralSettings><Username>client</Username><Password>secret</Password><EncryptionKey>site-key</EncryptionKey><DownloadClientLink>http://127.0.0.1:" + Port + "/</DownloadClientLink></GeneralSettings>");
    }

    public void Dispose()
    {
        Registry.LocalMachine.DeleteSubKeyTree(ClientKey, false);
    }

    int RunCommands(string strOptions)
    {
        string strFile = Path.Combine(m_folder, "commands.xml");
        File.WriteAllText(strFile, "<commands><command type=\"2\" guid=\"g-1\">" + strOptions + "</command></commands>");
        // Main runs in this process, so its log file and registry writes are there for the
        // asserts.
        return BackupClient.Program.Main(new[] { strFile });
    }

    string LogText()
    {
        return File.ReadAllText(Path.Combine(m_folder, "BackupClient.log"));
    }

    [Fact]
    public void UpdateDownloadsRunsInstallerAndCleansUp()
    {
        // The local server answers every request with the assembly that holds ClientInstaller. The
        // downloaded file is therefore a runnable program, and running it writes a new LastUpdated
        // into the client key.
        using (new StandIns.WebOperator(Port, typeof(StandIns.ClientInstaller).Assembly.Location))
        {
            // The x64 link carries a %%username%% placeholder, which the command fills in before
            // the request.
            Assert.Equal(0, RunCommands("<option name=\"x86\" value=\"a\"/><option name=\"x64\" value=\"get?u=%%username%%\"/>"));
        }
        Assert.Contains("Success, command ForceSoftwareUpdateCommand (g-1) was successful", LogText());
        // After a successful run, no downloaded .exe may remain in the folder.
        Assert.Empty(Directory.GetFiles(m_folder, "*.exe"));
        Assert.NotEqual("(2020-01-01 10:00:00)", Command.GetRegistryValue("LastUpdated"));
        // The command's own values under COMMAND_REGISTRY_PATH must all be removed, which reads
        // back as "N/A".
        foreach (string name in new[] { "LastUpdated", "UpdateGuid", "InstallerPath" })
        {
            Assert.Equal("N/A", Command.GetRegistryValue(name, Constants.COMMAND_REGISTRY_PATH));
        }
    }

    [Fact]
    public void CheckUpdateSuccessfulKeepsValuesWhenClientIsNotNewer()
    {
        // The client key still holds its seeded LastUpdated, which is not newer than this value.
        // The check is therefore expected to fail and leave the command's LastUpdated in place.
        Command.CreateRegistryValue("LastUpdated", "2020-01-01 10:00:01");
        Command.CreateRegistryValue("InstallerPath", Path.Combine(m_folder, "setup.exe"));
        ForceSoftwareUpdateCommand command = new ForceSoftwareUpdateCommand();
        command.CheckUpdateSuccessful();
        Assert.False(command.IsSuccessful);
        Assert.Contains("Error, software update was not applied correctly", LogText());
        Assert.Equal("2020-01-01 10:00:01", Command.GetRegistryValue("LastUpdated", Constants.COMMAND_REGISTRY_PATH));
    }

    [Fact]
    public void ParseOptionsPicksPlatformLinks()
    {
        XmlDocument doc = new XmlDocument();
        // The option without a name is ignored, and the x86 and x64 values land in their
        // properties whatever their order.
        doc.LoadXml("<command><option name=\"x64\" value=\"b\"/><option value=\"c\"/><option name=\"x86\" value=\"a\"/></command>");
        ForceSoftwareUpdateCommand command = new ForceSoftwareUpdateCommand();
        command.ParseOptions(doc.DocumentElement.SelectNodes("option"));
        Assert.Equal("a", command.X86Path);
        Assert.Equal("b", command.X64Path);
    }

    [Fact]
    public void NoLinkForThePlatformIsAnError()
    {
        // With only an x86 link, the run is expected to fail with the missing-links error on the
        // machine running the tests.
        Assert.Equal(1, RunCommands("<option name=\"x86\" value=\"a\"/>"));
        Assert.Contains("WebOperator URL links are not specifed in general settings", LogText());
    }

    [Fact]
    public void DownloadThatIsNotAnInstallerIsAnError()
    {
        // A one-shot listener on the same port records the raw URL and answers with text/html and
        // no body, which the command must reject.
        string strUrl = null;
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        new Thread(() =>
        {
            HttpListenerContext context = listener.GetContext();
            strUrl = context.Request.RawUrl;
            context.Response.ContentType = "text/html";
            context.Response.Close();
        }).Start();
        // The &amp; becomes & in the option value, so the request carries both u and p query
        // parameters.
        Assert.Equal(1, RunCommands("<option name=\"x64\" value=\"get?u=%%username%%&amp;p=%%password%%\"/>"));
        // Closing the listener after Main returns frees the port for the next test.
        listener.Close();

        Assert.Contains("Error, Web request did not return an installer", LogText());
        Assert.Empty(Directory.GetFiles(m_folder, "*.exe"));
        // ParseQueryString URL-decodes the value. The client must therefore encode the +, / and =
        // characters of the Base64 text for this to equal EnCrypts of the username under the key.
        string strUser = HttpUtility.ParseQueryString(strUrl.Substring(strUrl.IndexOf('?')))["u"];
        Assert.Equal(BackupClient.Blowfish.EnCrypts("client", "site-key"), strUser);
        Assert.StartsWith("/get?", strUrl);
    }
}
