/*
 * Connects the service to a named pipe so it can receive command packets and push data to a
 * monitor. The constructor builds the client from a name and the executing assembly's
 * GuidAttribute value. Start then attaches the event handlers and connects, and Stop closes the
 * client. Each incoming packet goes to CommandAction when that is set, otherwise to CommandFunc.
 * SendBroadcast sends only while the client reports a connected monitor, and it logs success or
 * failure instead of throwing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using brarenex.pipe;
using hc_systemSvc.Helper;

namespace hc_systemSvc.IO
{
    internal class PipeCom
    {
        private readonly Client _pipeClient;
        private readonly string _pipeGuid;
        public string Name => _pipeClient.Name;
        /// <summary>
        /// Fallback handler, used for an incoming packet only while CommandAction is null. The task
        /// it returns is discarded, so its result and any exception it faults with are not observed
        /// here.
        /// </summary>
        public Func<Packet, Task<IPacketData>> CommandFunc { get; set; }
        public Action<Packet, Client> CommandAction { get; set; }

        public PipeCom(string name, Func<Packet, Task<IPacketData>> commandFunc)
        {
            _pipeGuid = GetAssemblyGuid();
            _pipeClient = new Client(name, _pipeGuid);
            CommandFunc = commandFunc;
        }

        public void Start()
        {
            // Start subscribes each time it is called, so a second call attaches every handler a
            // second time and each packet is then handled twice.
            _pipeClient.DataReceived += PipeClient_DataReceived;
            _pipeClient.Error += (sender, s) => { };
            _pipeClient.MessageSend += PipeClient_MessageSend;

            _pipeClient.Connect();
        }

        public void Stop()
        {
            _pipeClient.Close();
        }

        private void PipeClient_DataReceived(object sender, Client.PipeEventArgs e)
        {
            // A set CommandAction always wins. When both delegates are null, the default branch
            // runs and its null-conditional call does nothing.
            switch (CommandAction)
            {
                case null when CommandFunc != null:
                    _ = CommandFunc(e.PData);
                    break;

                default:
                    CommandAction?.Invoke(e.PData, _pipeClient);
                    break;
            }
        }

        public void SendBroadcast<T>(T data, string dataInfo)
        {
            // With no monitor connected, the data is dropped without a log entry.
            if (_pipeClient.MonitorConnected == false)
                return;

            try
            {
                _pipeClient.SendDataToMonitor(data, dataInfo);
                Logger.WriteToFile("sending " + dataInfo + " ok" + " to monitor");
            }
            catch (Exception e)
            {
                Logger.WriteToFile("sending " + dataInfo + " failed" + e.Message);
            }
        }

        //get guid from source assembly attribute
        public static string GetAssemblyGuid()
        {
            // The assembly must carry a GuidAttribute; otherwise the lookup yields null and
            // reading Value below throws a NullReferenceException.
            var currentAssembly = Assembly.GetExecutingAssembly();
            var attribute =
                (GuidAttribute)currentAssembly.GetCustomAttribute(typeof(GuidAttribute));

            return attribute.Value;
        }

        private void PipeClient_MessageSend(object sender, Client.ConnectionEventArgs args)
        {
        }
    }
}
