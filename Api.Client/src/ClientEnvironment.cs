/*
 * Reports the host's platform name, OS description and OS version, plus a manufacturer and model
 * read from the Linux DMI files under /sys/class/dmi/id, all through one shared instance created
 * when the class is first used.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Api.Core
{
    /// <summary>
    /// Describes the machine the process runs on; the DMI identity is read where Linux shows it.
    /// </summary>
    internal class ClientEnvironment
    {
        private static readonly ClientEnvironment instance = new ClientEnvironment();

        public static ClientEnvironment GetInstance()
        {
            return instance;
        }

        public string Platform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "Windows";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "OSX";
            }
            // Any OS that is neither Windows nor OSX is reported as Linux.
            return "Linux";
        }

        public string OperatingSystem()
        {
            return RuntimeInformation.OSDescription;
        }

        public string OsVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        public string Manufacturer()
        {
            return ReadDmi("sys_vendor");
        }

        public string Model()
        {
            return ReadDmi("product_name");
        }

        private static string ReadDmi(string name)
        {
            try
            {
                // Trim drops surrounding whitespace, such as a trailing newline, so a file holding
                // only whitespace counts as empty and gives "Unknown".
                string value = File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
                return value.Length > 0 ? value : "Unknown";
            }
            catch (Exception)
            {
                // Where the file is absent, as on Windows or macOS, or cannot be read, the read
                // throws and the value is "Unknown" rather than an error.
                return "Unknown";
            }
        }
    }
}
