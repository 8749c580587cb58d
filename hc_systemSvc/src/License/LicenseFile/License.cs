/*
 * Loads a licence from XML and decides whether it holds. Read deserializes the file, and
 * CheckExpireDate tests the expiry date. CheckLicense verifies Key as an RSA signature over
 * Content(), after an optional match against a hash of this machine. Neither check calls the
 * other, and both need LicenseProperty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace hc_systemSvc.License.LicenseFile
{
    public class License
    {
        private Guid _id;
        private Hardware _hardware;
        private string _description;
        /// <summary>
        /// Starts true, so a file without an IsInvalid element leaves it true and CheckLicense
        /// fails.
        /// </summary>
        private bool _isInvalid = true;
        private string _licenseInfo;
        private List<LicenseProperty> _licensePropertyList;
        private DateTime _createdDate;
        private DateTime _updatedDate;



        public Guid Id { get => _id; set => _id = value; }
        public Hardware Hardware { get => _hardware; set => _hardware = value; }
        public string Description { get => _description; set => _description = value; }
        public bool IsInvalid { get => _isInvalid; set => _isInvalid = value; }
        public string LicenseInfo { get => _licenseInfo; set => _licenseInfo = value; }

        public List<LicenseProperty> LicensePropertyList { get => _licensePropertyList; set => _licensePropertyList = value; }
        public DateTime CreatedDate { get => _createdDate; set => _createdDate = value; }
        public DateTime UpdatedDate { get => _updatedDate; set => _updatedDate = value; }
        public LicenseProperty LicenseProperty { get; set; }

        /// <summary>The RSA signature (base64, SHA-256) of the licence's content.</summary>
        public string Key { get; set; }
        public List<File> Files { get; } = new List<File>();

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(License));

        /// <summary>The licence in an XML file; null when the file holds no licence.</summary>
        public static License Read(string path)
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(path))
                    return Serializer.Deserialize(stream) as License;
            }
            catch (Exception)
            {
                // A missing file, unreadable XML or a different root element all end here as null.
                return null;
            }
        }

        /// <summary>False once the expiry date is past; a licence without one does not expire.</summary>
        public bool CheckExpireDate()
        {
            var expireDate = LicenseProperty?.ExpireDate;
            // With no date, the result is true only when LicenseProperty exists, so a null
            // LicenseProperty gives false.
            if (string.IsNullOrEmpty(expireDate)) return LicenseProperty != null;
            // An unparsable date counts as expired, and comparing whole days keeps a licence
            // ending today valid through today.
            return DateTime.TryParse(expireDate, out var date) && date.Date >= DateTime.Today;
        }

        /// <summary>
        /// Whether Key is the signature of the content under the public half of CreateKey
        /// (modulus P·Q, the standard exponent 65537), and, where CheckHardware, whether
        /// HardwareNumber is this machine's.
        /// </summary>
        public bool CheckLicense()
        {
            var key = LicenseProperty?.CreateKey;
            if (IsInvalid || string.IsNullOrEmpty(Key) || key?.P == null || key.Value.Q == null) return false;
            // A null Hardware or a false CheckHardware skips the binding; otherwise the stored
            // number must equal the hash exactly, case included.
            if (Hardware?.CheckHardware == true && Hardware.HardwareNumber != MachineNumber()) return false;
            try
            {
                // Turns the product back to big-endian without leading zeros: 0x80 gives
                // ToByteArray {0x80, 0x00}, which reversed is {0x00, 0x80} and trimmed is {0x80}.
                var modulus = (Unsigned(key.Value.P) * Unsigned(key.Value.Q)).ToByteArray().Reverse()
                    .SkipWhile(b => b == 0).ToArray();
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                        { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
                    // Checks a PKCS#1 v1.5 signature over the UTF-8 bytes of Content(), hashed
                    // with SHA-256.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(Content()), CryptoConfig.MapNameToOID("SHA256"),
                        Convert.FromBase64String(Key));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The field order, the separator and each value's text form make up the signed format, so
        /// changing any of them breaks issued keys. A null HardwareNumber joins as an empty field.
        /// </summary>
        private string Content() => string.Join(";", Id, LicenseProperty.Id, LicenseProperty.Version,
            LicenseProperty.Description, LicenseProperty.ExpireDate, Hardware?.HardwareNumber);

        /// <summary>
        /// Reversing to little-endian and adding a zero byte keeps the value positive: {0xFF}
        /// becomes {0xFF, 0x00}, which is 255 rather than -1.
        /// </summary>
        private static BigInteger Unsigned(byte[] bigEndian) =>
            new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());

        /// <summary>This machine's number: a hash of its name and network addresses.</summary>
        private static string MachineNumber()
        {
            // Skipping loopback and sorting make the number independent of adapter order, but
            // adding or removing an adapter changes it.
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString()).OrderBy(a => a);
            // Keeps the first 16 uppercase hex characters of the digest, which is 64 bits.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Environment.MachineName + ";" + string.Join(";", addresses)))).Replace("-", "").Substring(0, 16);
        }
    }
}
