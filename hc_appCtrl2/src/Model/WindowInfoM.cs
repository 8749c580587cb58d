namespace hc_appCtrl2.Model;

/// <summary>A window with its process, program and rectangle.</summary>
public class WindowInfoM
{
    public int Handle { get; set; }
    public int Pid { get; set; }
    public string Path { get; set; } = string.Empty;
    public int Top { get; set; }
    public int Left { get; set; }
    public int Height { get; set; }
    public int Width { get; set; }
}
