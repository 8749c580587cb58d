/*
 * Answers a license command packet. It refreshes the static state of the four license finders and
 * copies their keys, flags and report into a CmdLicense. It broadcasts that object under the info
 * text "License" and acknowledges with an ASCII payload.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using brarenex.pipe;
using hc_systemSvc.IO;
using hc_systemSvc.License.LicenseFile;
using hc_systemSvc.License.LicenseOld;

namespace hc_systemSvc.License
{
    public class LicenseCtrl
    {
        internal async Task<IPacketData> CommandFunc(Packet packet)
        {
            // These calls run before the try, so an exception thrown by any of them leaves this
            // method as a faulted task instead of producing the null result.
            BasisLic.FindLicenses();
            LicenseOld.LicenseOld.FindLicenses();
            SipPhoneLic.FindLicenses();
            TvLic.FindLicenses();

            try
            {
                var cmdLicense = new CmdLicense
                {
                    CmdType = CmdType.License,

                    BasisLicenseExist = BasisLic.LicenseExist,
                    BasisLicenseKey = BasisLic.LicenseKey,

                    BasisModulLicenseExist = LicenseOld.LicenseOld.BasisModulLicenseExist,
                    BasisModulLicenseKey = LicenseOld.LicenseOld.BasisModulLicenseKey,
                    BasisModulLicenseReport = LicenseOld.LicenseOld.Report,

                    SipPhoneLicenseExist = SipPhoneLic.LicenseExist,
                    SipPhoneLicenseKey = SipPhoneLic.LicenseKey,

                    TvLicenseExist = TvLic.LicenseExist,
                    TvLicenseKey = TvLic.LicenseKey
                };

                // A new PipeCom with no command handler is created for every command, and Start is
                // never called on it here.
                var pipeCom = new PipeCom("3", null);

                pipeCom.SendBroadcast(cmdLicense, "License");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // A failure while building or sending the data returns null instead of the
                // acknowledgement.
                return null;
            }
            
            byte[] bytes = Encoding.ASCII.GetBytes("licctrlack");
            return new StringData(bytes);
        }
    }
}
