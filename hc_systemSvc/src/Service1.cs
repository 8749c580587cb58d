/*
 * Windows service that the service control manager drives. OnStart creates one SystemStart on the
 * first start and starts it. OnStop stops it, and a start failure is logged and rethrown. Session
 * changes, pause, continue and shutdown are only logged.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using hc_systemSvc.Helper;

namespace hc_systemSvc
{
    public class Service1 : ServiceBase
    {
        private SystemStart _system;
        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            InitializeComponent();
            // These flags have to be set before the service runs. Without them the service control
            // manager delivers no session-change or pause and continue requests to this service.
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The instance is kept across a stop and a later start in the same process, so
                // Start runs again on the same object and creates a new pipe.
                if (_system == null)
                {
                    _system = new SystemStart();
                }

                _system.Start();
            }
            catch (Exception e)
            {
                Logger.WriteToFile(e.Message);
                throw; // the service control manager is told that the start failed
            }
        }

        protected override void OnStop()
        {
            // The null check covers a stop that arrives when no SystemStart was ever created, for
            // example after its constructor threw.
            _system?.Stop();
        }

        protected override void OnShutdown()
        {
            Logger.WriteToFile("OnShutdown");
            base.OnShutdown();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.RemoteDisconnect:
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                case SessionChangeReason.SessionUnlock:
                case SessionChangeReason.SessionRemoteControl:
                default: // a reason Windows adds later (session create, terminate) is only logged
                    // The session id and the reason are concatenated without a separator.
                    Logger.WriteToFile("OnSessionChange: " + changeDescription.SessionId + changeDescription.Reason);
                    break;
            }
        }

        protected override void OnContinue()
        {
            Logger.WriteToFile("OnContinue");
        }

        protected override void OnPause()
        {
            // Pausing only logs; the license pipe keeps running.
            Logger.WriteToFile("OnPause");
        }

        protected override void Dispose(bool disposing)
        {
            // components is always created by InitializeComponent, so this disposes it whenever
            // the service is disposed explicitly.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "hc_systemService";
        }

        #endregion
    }
}
