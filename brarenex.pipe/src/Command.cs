namespace brarenex.pipe
{
    public enum Command
    {
        None = 0,
        GetProcessInfo,
        IsAppCtrl,
        GetProcessList,
        MonitoringAdd,
        SetWindowPos,
        GetWindowInfo,
        GetWindowHandle,
        HideWindow,
        License
    }

    public enum Code
    {
        S = 0,
        F
    }
}
