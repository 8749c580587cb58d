/*
 * Decides whether a license with id "TvModul" is present and stores its key and flag in static
 * properties. FindLicenses walks every *.xml file below the executing assembly's folder and keeps
 * the first valid, unexpired match. If a second match is found, the flag is cleared and the loop
 * ends. The key file T4TProduct.key under the common application data folder then settles the
 * result: missing or empty clears the flag, and otherwise its text becomes the key.
 */
using System;
using System.IO;
using System.Reflection;

namespace hc_systemSvc.License.LicenseOld
{
    internal class TvLic
    {
        public static string LicenseKey { get; private set; }
        public static bool LicenseExist { get; private set; }

        public static void FindLicenses()
        {
            var fileName = Assembly.GetExecutingAssembly().Location;
            var dir = Path.GetDirectoryName(fileName);
            var files = Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories);

            // Placeholder; it is replaced by each readable file and not read after the loop.
            var license = new LicenseFile.License(); //default

            foreach (var s in files)
            {
                var license2 = LicenseFile.License.Read(s);

                if (license2 == null)
                    continue;

                license = license2;

                if (license.CheckExpireDate() == false)
                    continue;

                if (license.CheckLicense() &&
                    license.LicenseProperty.Id == "TvModul")
                {
                    // LicenseKey keeps its value between calls, so on a repeated call a stored key
                    // turns the first match into a duplicate and clears LicenseExist.
                    if (string.IsNullOrEmpty(LicenseKey))
                    {
                        LicenseKey = license.Key;
                        LicenseExist = true;
                        continue;
                    }

                    LicenseExist = false;
                    break;
                }
            }

            // This step always runs after the scan, so it alone sets the final flag and key.
            var key = ReadOldFile();

            if (string.IsNullOrEmpty(key))
            {
                LicenseExist = false;
                return;
            }

            LicenseKey = key;
            LicenseExist = true;
        }

        private static string ReadOldFile()
        {
            var systemPath =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);

            systemPath = Path.Combine(systemPath, @"Files\T4TProduct.key");

            if (!File.Exists(systemPath))
            {
                return null;
            }

            var sSource = File.ReadAllText(systemPath);
            return sSource;
        }
    }
}
