using System;

namespace hc_appCtrl2.Model;

/// <summary>One running process, as GetProcessList lists it.</summary>
public class ProcessInfoM
{
    public string ProcessName { get; set; } = string.Empty;
    public string? MainWindowTitle { get; set; }
    public DateTime StartTime { get; set; }
    public int ExitCode { get; set; }
}
