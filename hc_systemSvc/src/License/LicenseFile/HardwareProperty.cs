/*
 * Plain data record of a machine's disk, memory, processor, screen and network details, reached
 * through Hardware.HardwareProperty. The list properties start null, and the setters store the
 * caller's list itself. License's checks never read any of these values.
 */
using System.Collections.Generic;

namespace hc_systemSvc.License.LicenseFile
{
    public class HardwareProperty
    {
        private string _hddId;
        private List<string> _ramId;
        private string _cpuId;
        private string _screenResolution;
        private int _ramSize;
        private List<string> _macAddressList;

        public string HddId { get => _hddId; set => _hddId = value; }
        public List<string> RamId { get => _ramId; set => _ramId = value; }
        public string CpuId { get => _cpuId; set => _cpuId = value; }
        public string ScreenResolution { get => _screenResolution; set => _screenResolution = value; }
        public int RamSize { get => _ramSize; set => _ramSize = value; }
        public List<string> MacAddressList { get => _macAddressList; set => _macAddressList = value; }
    }
}
