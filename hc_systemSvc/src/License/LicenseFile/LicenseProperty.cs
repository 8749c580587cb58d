using System.Security.Cryptography;

namespace hc_systemSvc.License.LicenseFile
{
    /// <summary>What a licence is for: its id and version, until when, and the key it was made with.</summary>
    public class LicenseProperty
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }

        /// <summary>yyyy-MM-dd; empty for a licence that does not expire.</summary>
        public string ExpireDate { get; set; }

        public RSAParameters CreateKey;
    }
}
