namespace hc_appControl
{
    /// <summary>The state of a window, as the Windows SW_* values; Unchanged is a normal window.</summary>
    public enum ShowFlag
    {
        Unchanged = 0,
        Minimized = 2,
        Maximized = 3
    }

    public enum ZOrderFlag
    {
        TopMost,
        Top
    }

    /// <summary>Whether Move leaves the window's size and position or sets them.</summary>
    public enum WinSizeFlag
    {
        Unchanged,
        SizeAndPosition
    }

    public enum ProgramStart
    {
        BackgroundActive
    }

    /// <summary>How the window of a started program is found.</summary>
    public enum AppFoundStrategy
    {
        Process,
        Handle,
        Title
    }

    public enum ActivateComplete
    {
        Foreground,
        Ready,
        FocusCorrection,
        Background
    }

    /// <summary>The Win32 EVENT_* codes of the WinEvent hooks.</summary>
    public enum EventConstants : uint
    {
        Foreground = 0x3,
        MoveSizeStart = 0xA,
        MoveSizeEnd = 0xB,
        MinimizeStart = 0x16,
        MinimizeEnd = 0x17,
        Create = 0x8000,
        Destroy = 0x8001,
        LocationChange = 0x800B
    }
}
