/*
 * Plain data for the hardware a licence is tied to; License reads only CheckHardware and
 * HardwareNumber from it.
 */
using System.Xml.Serialization;

namespace hc_systemSvc.License.LicenseFile
{
    public class Hardware
    {
        private string _id;
        private HardwareProperty _hardwareProperty;
        private string _serialNumber;
        public string HardwareId { get => _id; set => _id = value; }
        public HardwareProperty HardwareProperty { get => _hardwareProperty; set => _hardwareProperty = value; }
        public string SerialNr { get => _serialNumber; set => _serialNumber = value; }
        /// <summary>Whether the licence holds only on the machine whose number is HardwareNumber.</summary>
        public bool CheckHardware { get; set; }
        /// <summary>
        /// Matched exactly against the machine hash, and joined into the signed content, so editing
        /// it invalidates Key.
        /// </summary>
        public string HardwareNumber { get; set; }

    }
}
