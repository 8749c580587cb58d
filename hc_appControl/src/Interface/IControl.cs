namespace hc_appControl.Interface
{
    /// <summary>
    /// How one program and its window are found, started and placed in the foreground or
    /// background.
    /// </summary>
    public interface IControl
    {
        string Name { get; }
        string GroupName { get; }
        string Path { get; set; }
        string Arguments { get; }
        string WorkingDir { get; }
        string Title { get; }
        string ClassName { get; }
        string Filter { get; }
        string PathProgramViaWindow { get; }
        bool IsWindowTitleEnable { get; }
        bool IsWindowClassEnable { get; }
        bool IsUwpApp { get; }
        bool NoWindowControl { get; }
        bool CheckPath { get; set; }
        bool BackgroundHide { get; }
        bool ProgramBackgroundAktive { get; }
        bool ForegroundOnTop { get; }
        int StartWaitForWindow { get; }
        AppFoundStrategy AppFoundStrategy { get; set; }
        ProgramStart ProgramStart { get; }
        ShowFlag WindowForegroundState { get; }
        ShowFlag WindowBackgroundState { get; }
        WinSizeFlag WinSizeAndPositionFlag { get; }
        System.Windows.Size Size { get; }
        System.Windows.Point Position { get; }
    }
}
