namespace hc_appControl.Interface
{
    /// <summary>A window as it is now.</summary>
    public interface IWindow
    {
        int Handle { get; set; }
        bool WindowExist { get; set; }
        string Title { get; set; }
        string ClassName { get; set; }
        string Filter { get; set; }
        ShowFlag ShowState { get; set; }
        System.Windows.Size Size { get; set; }
        System.Windows.Point Position { get; set; }
        bool IsHide { get; set; }
        bool IsHung { get; set; }
        int TimeToStart { get; set; }
        int ZOrder { get; set; }
        int ProcessIdViaWindow { get; set; }
        string PathProgramViaWindow { get; set; }
    }

    /// <summary>A started process.</summary>
    public interface IProcess
    {
        bool ProcessExist { get; set; }
        int ProcessId { get; set; }
        int SessionId { get; set; }
        string ProcessName { get; set; }
        string Path { get; set; }
        string WorkingDir { get; set; }
        string Arguments { get; set; }
    }

    /// <summary>One watched program: its window, its process, its name and group.</summary>
    public interface IProcessWindowInfo : IWindow, IProcess
    {
        string Name { get; set; }
        string GroupName { get; set; }
        bool IsActive { get; set; }
    }
}
