/*
 * Builds the settings that every host test uses, serialises them with XmlSerializer to a new temp
 * file, and passes that file's path to RalvoniaPlatform.Initialise. Each call makes fresh temp
 * paths, so no two platforms share a settings file or an audit trace store.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Ralvonia.HostComms.Tests
{
    /// <summary>
    /// Writes a settings file as a point-of-sale program keeps it, and initialises a platform from it.
    /// </summary>
    internal static class Settings
    {
        public static string TempPath(string extension)
        {
            // A new Guid in each name keeps paths from colliding across tests and runs.
            return Path.Combine(Path.GetTempPath(), "ralvonia-" + Guid.NewGuid() + extension);
        }

        public static RalvoniaPlatform Initialise(int port, string sendDumpFile = null, string receiveDumpFile = null)
        {
            RalvoniaPlatform platform = new RalvoniaPlatform();
            // Initialise takes the path of a settings file, not the settings object, so the file
            // is written first.
            platform.Initialise(Write(port, sendDumpFile, receiveDumpFile));
            return platform;
        }

        public static string Write(int port, string sendDumpFile = null, string receiveDumpFile = null)
        {
            RalvoniaPlatformSettings settings = new RalvoniaPlatformSettings();
            settings.ServerHost = "localhost";
            settings.ServerPort = port;
            settings.MerchantId = "RALVONIA01";
            settings.TerminalCode = "1001";
            settings.N8583ConfigFile = "SyreTia8583.xml";
            // A fresh audit store per platform means its numbering starts from a file that does
            // not exist yet, as in the audit test whose first number is 10001.
            settings.AuditTraceFileStore = TempPath(".xml");
            settings.SendDumpFile = sendDumpFile;
            settings.ReceiveDumpFile = receiveDumpFile;
            string file = TempPath(".xml");
            using (FileStream stream = File.Create(file))
            {
                new XmlSerializer(typeof(RalvoniaPlatformSettings)).Serialize(stream, settings);
            }
            return file;
        }
    }
}
