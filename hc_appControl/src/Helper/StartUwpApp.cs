using System;
using System.Runtime.InteropServices;

namespace hc_appControl.Helper
{
    /// <summary>Starts a UWP app by its application user model id through the activation manager.</summary>
    public static class StartUwpApp
    {
        public static int LaunchApp(string appUserModelId)
        {
            var manager = (IApplicationActivationManager)new ApplicationActivationManager();
            manager.ActivateApplication(appUserModelId, null, ActivateOptions.None, out var processId);
            return (int)processId;
        }

        private enum ActivateOptions
        {
            None = 0
        }

        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationActivationManager
        {
            IntPtr ActivateApplication([In] string appUserModelId, [In] string arguments,
                [In] ActivateOptions options, [Out] out uint processId);
        }

        [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
        private class ApplicationActivationManager
        {
        }
    }
}
