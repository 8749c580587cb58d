/*
 * Holds the runtime state of one program's process and window. ControlMonitoring updates Handle,
 * ZOrder, IsActive, IsHide, ShowState and WindowExist on each poll and compares them with the last
 * poll to decide whether to report a change.
 */
using System.Diagnostics;
using hc_appControl.Interface;

namespace hc_appControl.Model
{
    public class ProcessWindowInfo : IProcessWindowInfo
    {
        public string Name { get; set; }
        public string GroupName { get; set; }
        public bool ProcessExist { get; set; }
        internal Process Process { get; set; }
        public int ProcessId { get; set; }
        public int SessionId { get; set; } = -1;
        public string ProcessName { get; set; } = "";
        public double CpuUsage { get; set; }
        public double MemoryUsage { get; set; }
        public bool WindowExist { get; set; }
        public int Handle { get; set; }
        public string Path { get; set; } = "";
        public string WorkingDir { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string Title { get; set; } = "";
        public System.Windows.Point Position { get; set; } = new System.Windows.Point(0, 0);
        public System.Windows.Size Size { get; set; } = new System.Windows.Size(0, 0);
        public int TimeToStart { get; set; }
        /// <summary>
        /// -1 means the handle was not found in the window list; the monitor resets it to -1 on
        /// each poll before looking.
        /// </summary>
        public int ZOrder { get; set; } = -1;
        public bool IsHide { get; set; }
        public ShowFlag ShowState { get; set; } = ShowFlag.Unchanged;
        public string Filter { get; set; } = "";
        public int ProcessIdViaWindow { get; set; }
        public string PathProgramViaWindow { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsHung { get; set; }

        /// <summary>
        /// Multiplication binds tighter than XOR, so each step is the previous value times 397,
        /// XORed with the next field. Unchecked int overflow wraps.
        /// </summary>
        public override int GetHashCode() =>
            ((((Handle * 397 ^ (int)ShowState) * 397 ^ IsHide.GetHashCode()) * 397 ^ WindowExist.GetHashCode()) * 397 ^ IsActive.GetHashCode()) * 397 ^ IsHung.GetHashCode();
        

    }
}
