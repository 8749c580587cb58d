using System;

namespace hc_appCtrl2.Model;

/// <summary>
/// A window request: the window by handle, or by program path, title and class; with where it
/// goes and whether it shows.
/// </summary>
public class WindowCtrlM
{
    public WindowCtrlM(IntPtr handle, string path, string? title, string className)
    {
        WinHandle = handle.ToInt32();
        Path = path ?? string.Empty;
        Title = title;
        ClassName = className ?? string.Empty;
    }

    public string Path { get; }
    public string? Title { get; }
    public string ClassName { get; }
    public int WinHandle { get; set; }
    public int ZOrder { get; set; }
    public bool? Visible { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool IsAppCtrl { get; set; }
}
