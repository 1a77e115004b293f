using System.IO;
using System.Xml;
using BackupClient.ClientCommand;

namespace BackupClient.ClientConfigurationFiles
{
    // The client's general settings (Username, Password, the key that encrypts them and the WebOperator URL links), kept in
    // GeneralSettings.xml in the folder that the registry value DataPath names.
    public static class GeneralSettings
    {
        public const string FILE_NAME = "GeneralSettings.xml";

        public static string GetSetting(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(Command.GetRegistryValue(Constants.DATA_PATH_KEY), FILE_NAME));
            // Looks up a direct child of the root element by name. A missing child gives an empty
            // string, and a missing file throws.
            XmlNode node = doc.DocumentElement.SelectSingleNode(name);
            return node == null ? "" : node.InnerText;
        }
    }
}
