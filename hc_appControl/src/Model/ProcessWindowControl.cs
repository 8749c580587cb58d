/*
 * Holds the settings for one controlled program: how its process and window are found, how it is
 * started, and the state, size and position its window takes. ControlWindow reads the name, group,
 * ForegroundOnTop, ProgramBackgroundAktive, BackgroundHide, both ShowFlag states, size and
 * position when it moves or closes windows.
 */
using hc_appControl.Interface;

namespace hc_appControl.Model
{
    public class ProcessWindowControl : IControl
    {
        public string Name { get; set; }


        public string GroupName { get; set; }

//if true:    Process attribute must be filled and at least ClassName or Title must be filled.
        public bool IsWindowTitleEnable { get; set; }
        public bool IsWindowClassEnable { get; set; }
        public bool ForegroundOnTop { get; set; }
        public ProgramStart ProgramStart { get; set; }
        public AppFoundStrategy AppFoundStrategy { get; set; }
        public bool ProgramNoStart { get; set; }
        public int StartWaitForWindow { get; set; }
        /// <summary>
        /// if true, then action="Program-Start" must be filled
        /// </summary>
        public bool IsUwpApp { get; set; }
        public bool NoWindowControl { get; set; }
        public bool ChildControl { get; set; }
        public bool CheckPath { get; set; } = true;
        /// <summary>
        /// When false, ControlWindow.SetBackgroundWindow closes the window instead of sending it to
        /// the background.
        /// </summary>
        public bool ProgramBackgroundAktive { get; set; } = true;
        public bool BackgroundHide { get; set; }
        public WinSizeFlag WinSizeAndPositionFlag { get; set; } = WinSizeFlag.Unchanged;
        /// <summary>
        /// By default the window is maximised when brought forward and minimised when sent back.
        /// </summary>
        public ShowFlag WindowForegroundState { get; set; } = ShowFlag.Maximized;
        public ShowFlag WindowBackgroundState { get; set; } = ShowFlag.Minimized;
        public string Filter { get; set; } = "";
        public string Path { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public string WorkingDir { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string Title { get; set; } = "";
        public System.Windows.Point Position { get; set; } = new System.Windows.Point(0, 0);
        public System.Windows.Size Size { get; set; } = new System.Windows.Size(0, 0);
        public string PathProgramViaWindow { get; set; } = "";

    }

    
}
