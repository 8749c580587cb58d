/*
 * Plain settings holder for one monitored program, with no logic or validation, so strings start
 * as null, numbers as zero, and every property keeps whatever callers assign.
 */
namespace hc_appControl.Monitoring
{        
    public class ProcMonitorSetting
    {
        public string Name { get; set; }
        public ProgramStart ProgramStart { get; set; }
        public string Path { get; set; }
        public string ProcessName { get; set; }
        public string WorkingDir { get; set; }
        public string Arguments { get; set; }
        
        public bool ChildControl { get; set; }

        public int CpuUsageMax { get; set; }
        public int CpuUsageMaxTimeout { get; set; }
        public int MemoryUsageMax { get; set; }
        public int MemoryUsageMaxTimeout { get; set; }
    }
}
