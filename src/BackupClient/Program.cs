/*
 * Runs each command element in document order and keeps a count of failures. A command counts as
 * failed when its type has no class or when it reports not successful after Execute. Main returns
 * 2 for a wrong argument count, 1 if any command failed, and 0 otherwise, so an empty commands
 * file gives 0.
 */
using System;
using System.Xml;
using BackupClient.ClientCommand;

namespace BackupClient
{
    public static class Program
    {
        // Runs the commands of the XML file named on the command line:
        // <commands><command type="2" guid="..."><option name="x86" value="..."/>...</command></commands>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: BackupClient.exe commands.xml");
                return 2;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);

            int failed = 0;
            foreach (XmlNode node in doc.SelectNodes("/commands/command"))
            {
                // A missing or non-numeric type attribute throws here instead of counting as a
                // failure; any other number casts to an enum value, and an unmatched one makes
                // CreateCommand return null.
                Command command = CreateCommand((CommandEnum)int.Parse(node.Attributes["type"].Value));
                if (command == null)
                {
                    Log.writeOutLog(Global.returnError("Error, no class for command type " + node.Attributes["type"].Value), true, Log.bEnableLog, 1);
                    failed++;
                    continue;
                }

                command.Guid = node.Attributes["guid"] == null ? "" : node.Attributes["guid"].Value;
                // Guid and options are set before Execute, so the run and its success or error log
                // lines can use them.
                command.ParseOptions(node.SelectNodes("option"));
                command.Execute();

                Console.WriteLine("Command " + command.CommandType + " (" + command.Guid + "): " + (command.IsSuccessful ? "successful" : "not successful"));
                if (!command.IsSuccessful)
                {
                    failed++;
                }
            }
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// Only ForceSoftwareUpdateCommand has a case, so every other type falls through to null.
        /// </summary>
        public static Command CreateCommand(CommandEnum type)
        {
            switch (type)
            {
                case CommandEnum.ForceSoftwareUpdateCommand:
                    return new ForceSoftwareUpdateCommand();
                default:
                    return null;
            }
        }
    }
}
