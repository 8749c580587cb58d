namespace hc_appCtrl2.Model;

/// <summary>A process request: a window handle, or a program path with its process id.</summary>
public class ProcessCtrlM
{
    public int WinHandleCtrl { get; set; }
    public int ProcessId { get; set; }
    public string ProcessPath { get; set; } = string.Empty;
    public string? Parameters { get; set; }
    public string? ProcessName { get; set; }
}
