/*
 * Determines whether a license with id "Basis_Modul" and version "Freischaltung" is present and
 * builds a German status report for it. The results are kept in static properties that LicenseCtrl
 * reads after calling FindLicenses. The search tries *.lic files below the assembly folder first,
 * then a "BasisSystem5.lic" resolved against the current directory, and last a key file under the
 * common application data folder. The instance helpers assemble a License object with two output
 * files, a hardware entry and partial RSA parameters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using hc_systemSvc.License.LicenseFile;

namespace hc_systemSvc.License.LicenseOld
{
    public class LicenseOld
    {
        public static string BasisModulLicenseKey { get; private set; }
        public static bool BasisModulLicenseExist { get; private set; }
        public static string Report { get; private set; }

        public static void FindLicenses()
        {
            var fileName = Assembly.GetExecutingAssembly().Location;
            var dir = Path.GetDirectoryName(fileName);
            // AllDirectories includes every subfolder, so a matching file anywhere below the
            // install folder counts. Because of the break, the first match in enumeration order
            // wins.
            var files = Directory.GetFiles(dir, "*.lic", SearchOption.AllDirectories);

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
                    license.LicenseProperty.Id == "Basis_Modul" &&
                    license.LicenseProperty.Version == "Freischaltung")
                {
                    BasisModulLicenseKey = license.Key;
                    BasisModulLicenseExist = true;
                    break;
                }
            }

            // This path is relative, so it is looked up in the process's current directory, not in
            // the install folder. The check also requires that no key was stored yet.
            if (BasisModulLicenseExist == false && System.IO.File.Exists("BasisSystem5.lic"))
            {
                var license2 = LicenseFile.License.Read("BasisSystem5.lic");

                if (license2 != null)
                {
                    license = license2;

                    if (license.CheckExpireDate() &&
                        license.CheckLicense() &&
                        license.LicenseProperty.Id == "Basis_Modul" &&
                        license.LicenseProperty.Version == "Freischaltung" &&
                        string.IsNullOrEmpty(BasisModulLicenseKey))
                    {
                        BasisModulLicenseKey = license.Key;
                        BasisModulLicenseExist = true;
                    }
                }
            }

            // When a license file matched, the method returns before the key file is consulted, so
            // the key file only matters when both searches fail. Report is assigned only on this
            // branch, so otherwise a value from an earlier call stays.
            if (BasisModulLicenseExist)
            {
                var ok = IsLizenzOk();

                Report =
                    "Die Lizenz ist auf der Festplatte hinterlegt.?" +
                    "Die Lizenz ist " + (ok ? "gültig" : "ungültig") + ".?" +
                    "Für diese Version wird: " + ((int)(ok ? 0 : 10)) +
                    " Minuten benötigt, um den SystemService und den RemoteService neu zu starten. Der Vorgang kann auch nur 30 Sekunden benötigen.?" +
                    "Tage Rest: " + (int)(Convert.ToDateTime("2033-05-26") -
                                          DateTime.Now).TotalDays + " Tag(e) " +
                    "Ablauf der Lizenz: " + "periotisch" + " Stand: " +
                    DateTime.Now + " Beanspruchung SystemSampler: " + "?" +
                    "sofort (Sampling) min.: 0" +
                    "periotisch: 1505559" + "max: 317731" + "?" +
                    "Beanspruchung BackupCensor: ?" +
                    "sofort (Sampling) min.: 0" +
                    "periotisch: 44404" +
                    "max: 72";

                return;
            }

            // Reached only when no license file matched. A missing or empty key file clears the
            // flag; otherwise the whole file text, including any trailing line break, becomes the
            // key.
            var key = ReadOldFile();

            if (string.IsNullOrEmpty(key))
            {
                BasisModulLicenseExist = false;
                return;
            }

            BasisModulLicenseKey = key;
            BasisModulLicenseExist = true;
        }

        /// <summary>
        /// Describes two files to write: an encrypted one in the base directory and an unencrypted
        /// one in the app directory. Hardware checking is on, and the hardware number and key are
        /// empty.
        /// </summary>
        private LicenseFile.License CreateLicense()
        {
            var license = new LicenseFile.License();

            var file1 = new LicenseFile.File
            {
                FileName = "BasisSystem5.lic", //Dateiname im basis verzeichnis
                Encrypt = true,
                Action = DataAction.Write,
                Path = PathType.BasisDir
            };

            var file2 = new LicenseFile.File
            {
                FileName = "AppLicense.lic", //Dateiname im app verzeichnis
                Encrypt = false,
                Action = DataAction.Write,
                Path = PathType.AppDir
            };

            license.Files.Add(file1);
            license.Files.Add(file2);

            license.Hardware = new Hardware
            {
                CheckHardware = true,
                HardwareNumber = ""
            };

            license.Key = "";
            license.LicenseProperty = CreateLicenseProperty("Basis_Modul", "Freischaltung");
            return license;
        }

        private LicenseProperty CreateLicenseProperty(string id, string version)
        {
            LicenseProperty lic = new LicenseProperty();
            lic.Id = id;
            lic.Version = version;
            // Only P and Q are filled below; the other members of the new RSAParameters value stay
            // null.
            lic.CreateKey = new RSAParameters();
            lic.Description = "Basis BasisModul Freischaltung";
            lic.ExpireDate = "";

            lic.CreateKey.P = Encoding.ASCII.GetBytes("RSA_P_PLACEHOLDER");

            lic.CreateKey.Q = Encoding.ASCII.GetBytes("RSA_Q_PLACEHOLDER");

            return lic;
        }

        /// <summary>
        /// Builds a hardware entry with checking enabled and an empty number; it reads nothing from
        /// the machine.
        /// </summary>
        private Hardware ReadHardware()
        {
            Hardware hardware = new Hardware();
            hardware.HardwareNumber = "";
            hardware.CheckHardware = true;
            return hardware;
        }

        public static bool IsLizenzOk()
        {
            return true;
        }

        /// <summary>
        /// Returns null when the file is missing, otherwise the file's full text.
        /// </summary>
        private static string ReadOldFile()
        {
            var systemPath =
                Environment.GetFolderPath(Environment
                    .SpecialFolder.CommonApplicationData);

            systemPath = Path.Combine(systemPath, @"Files\KBProduct.key");

            if (!System.IO.File.Exists(systemPath))
            {
                return null;
            }

            var sSource = System.IO.File.ReadAllText(systemPath);
            return sSource;
        }
    }
}
