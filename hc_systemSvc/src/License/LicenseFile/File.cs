namespace hc_systemSvc.License.LicenseFile
{
    public enum DataAction
    {
        Write
    }

    public enum PathType
    {
        BasisDir,
        AppDir
    }

    /// <summary>A file a licence writes: its name, whether encrypted, and in which folder.</summary>
    public class File
    {
        public string FileName { get; set; }
        public bool Encrypt { get; set; }
        public DataAction Action { get; set; }
        public PathType Path { get; set; }
    }
}
