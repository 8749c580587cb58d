/*
 * Builds and checks module codes from a machine value Key. The static constructor derives Key once
 * by passing the current Windows user's SID string, or a fixed fallback, through Hex2Ascii. A code
 * joins three parts with hyphens: 8 hex characters from the MD5 of a serial string, then Key, then
 * 8 hex characters from the MD5 of the system id plus Key. Both generator overloads also write the
 * serial and the code to module-specific files in the current directory. IsLizenzOk compares
 * slices of a given code with a freshly generated code and with Key.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace hc_systemSvc.License.LicenseOld
{
    internal class ProduktKey
    {
        private static readonly string Key;

        public static string HardwareId
        {
            get { return Key; }
        }

        public enum Modul
        {
            Basis = 0,
            Tv = 1,
            VideoPhone = 2
        }

        public static bool IsLizenzOk(string lizenz, Modul auswahl)
        {
            // Normalizing before the length test makes surrounding whitespace and letter case
            // irrelevant. A null argument throws here.
            lizenz = lizenz.Trim().ToUpper();

            // A code passes when positions 4 to 11 equal those of a new code for the module, and
            // positions 0 to 3 followed by 12 to 19 together equal Key. Positions 20 to 23 are not
            // compared.
            if (lizenz.Length != 24) return false;

            switch (auswahl)
            {
                case Modul.Basis:
                    // Calling the generator here also rewrites that module's .txt and .sei files
                    // as a side effect of each check.
                    return lizenz.Substring(4, 8) ==
                           Seriennummerfreischaltcode(Modul.Basis).Substring(4, 8) &&
                           Key == lizenz.Substring(0, 4) + lizenz.Substring(12, 8);

                case Modul.Tv:
                    return lizenz.Substring(4, 8) ==
                           Seriennummerfreischaltcode(Modul.Tv).Substring(4, 8) &&
                           Key == lizenz.Substring(0, 4) + lizenz.Substring(12, 8);

                case Modul.VideoPhone:
                    return lizenz.Substring(4, 8) ==
                           Seriennummerfreischaltcode(Modul.VideoPhone).Substring(4, 8) &&
                           Key == lizenz.Substring(0, 4) + lizenz.Substring(12, 8);
            }

            // Reached only for a value outside the three named members, such as (Modul)3.
            return false;
        }

        public static string Hdid()
        {
            // The fixed fallback is used when there is no current identity or it has no user SID.
            var wi = WindowsIdentity.GetCurrent();

            if (wi?.User != null)
            {
                return wi.User.ToString();
            }

            return "basis300";
        }


        /// <summary>
        /// Reads the input two characters at a time as hex bytes. For example, "4142F" gives "AB",
        /// and the odd trailing character is ignored. A pair that fails to parse, such as "S-",
        /// becomes char 0 because the ignored TryParse leaves 0.
        /// </summary>
        public static string Hex2Ascii(string hexString)
        {
            var ret = "";
            for (var i = 0; i + 1 < hexString.Length; i += 2)
            {
                var secretValueStr = string.Concat(hexString[i].ToString(),
                    hexString[i + 1].ToString(CultureInfo.InvariantCulture));

                int.TryParse(secretValueStr, NumberStyles.HexNumber,
                    CultureInfo.CurrentCulture, out var secretValueInt);

                ret += ((char)secretValueInt);
            }

            return ret;
        }

        private static string ComputeHash(byte[] incoming)
        {
            string reString;

            using (var md5 = new MD5CryptoServiceProvider())
            {
                // BitConverter writes uppercase hex pairs joined by hyphens, so removing the
                // hyphens leaves 32 uppercase characters; callers take Substring(4, 8) of them.
                reString = BitConverter.ToString(md5.ComputeHash(incoming)).Replace("-", "");
            }

            return reString;
        }

        public static string Seriennummerfreischaltcode(Modul auswahl)
        {
            // The system id and the trailing part of the serial are random GUIDs, so each call
            // produces a different serial and differing first and third code parts; only the Key
            // part stays the same.
            var systemId = Guid.NewGuid().ToString();
            var modulesId = "";

            switch (auswahl)
            {
                case Modul.Basis:
                    modulesId = "Basis300";
                    break;

                case Modul.Tv:
                    modulesId = "TvModul300";
                    break;

                case Modul.VideoPhone:
                    modulesId = "VideoModul300";
                    break;
            }

            // Serial layout is a 36-character GUID, ';', the module id, ';', and another GUID. The
            // other overload expects the same layout.
            var seriennummer = systemId + ";" + modulesId + ";" + Guid.NewGuid();
            var code1 = ComputeHash(Encoding.UTF8.GetBytes(seriennummer)).Substring(4, 8);

            var freischaltcode = code1 + "-" + Key + "-" +
                                 ComputeHash(Encoding.UTF8.GetBytes(systemId + Key))
                                     .Substring(4, 8);

            switch (auswahl)
            {
                case Modul.Basis:
                    System.IO.File.WriteAllText("BasisSystem.txt", seriennummer);
                    System.IO.File.WriteAllText("BasisSystem.sei", freischaltcode);
                    break;

                case Modul.Tv:
                    System.IO.File.WriteAllText("TvSystem.txt", seriennummer);
                    System.IO.File.WriteAllText("TvSystem.sei", freischaltcode);
                    break;

                case Modul.VideoPhone:
                    System.IO.File.WriteAllText("VideoPhoneSystem.txt", seriennummer);
                    System.IO.File.WriteAllText("VideoPhoneSystem.sei", freischaltcode);
                    break;
            }

            return freischaltcode;
        }

        public static string Seriennummerfreischaltcode(string seriennummer, Modul auswahl)
        {
            var startModule = "";

            switch (auswahl)
            {
                case Modul.Basis:
                    startModule = "Basis300";
                    break;

                case Modul.Tv:
                    startModule = "TvModul300";
                    break;

                case Modul.VideoPhone:
                    startModule = "VideoModul300";
                    break;
            }

            // Accepts a serial only if position 36 is ';' and the module id starts at 37. For Tv
            // that means at least 37 + 10 = 47 characters.
            if (seriennummer.Length >= 37 + startModule.Length
                && seriennummer[36] == ';' && seriennummer.Substring(0, 36).Length == 36
                && seriennummer.Substring(37, startModule.Length) == startModule)
            {
                var systemId = seriennummer.Substring(0, 36);
                // Here the first part hashes the supplied serial, so the same serial and Key
                // always give the same code.
                var codeMerken = ComputeHash(Encoding.UTF8.GetBytes(seriennummer)).Substring(4, 8);

                var freischaltcode = codeMerken + "-" + Key + "-" +
                                     ComputeHash(Encoding.UTF8.GetBytes(systemId + Key))
                                         .Substring(4, 8);

                switch (auswahl)
                {
                    case Modul.Basis:
                        System.IO.File.WriteAllText("BasisSystem.txt", seriennummer);
                        System.IO.File.WriteAllText("BasisSystem.sei", freischaltcode);
                        break;

                    case Modul.Tv:
                        System.IO.File.WriteAllText("TvSystem.txt", seriennummer);
                        System.IO.File.WriteAllText("TvSystem.sei", freischaltcode);
                        break;

                    case Modul.VideoPhone:
                        System.IO.File.WriteAllText("VideoPhoneSystem.txt", seriennummer);
                        System.IO.File.WriteAllText("VideoPhoneSystem.sei", freischaltcode);
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs once, before the first member access, so Key stays fixed for the life of the
        /// process.
        /// </summary>
        static ProduktKey()
        {
            Key = Hex2Ascii(Hdid());
        }
    }
}
