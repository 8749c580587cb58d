namespace hc_systemSvc.License
{
    /// <summary>
    /// License is 0, the enum's default, so a CmdLicense reports this type even when CmdType is
    /// never set.
    /// </summary>
    public enum CmdType
    {
        License
    }

    /// <summary>The state of every licence, as it is broadcast to the monitor.</summary>
    public class CmdLicense
    {
        public CmdType CmdType { get; set; }
        public bool BasisLicenseExist { get; set; }
        public string BasisLicenseKey { get; set; }
        public bool BasisModulLicenseExist { get; set; }
        public string BasisModulLicenseKey { get; set; }
        public string BasisModulLicenseReport { get; set; }
        public bool SipPhoneLicenseExist { get; set; }
        public string SipPhoneLicenseKey { get; set; }
        public bool TvLicenseExist { get; set; }
        public string TvLicenseKey { get; set; }
    }
}
