using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using brarenex.pipe;

namespace hc_appCtrl2.IO;

/// <summary>
/// One connection to the pipe: hands each request to CommandAction, else to CommandFunc, whose
/// answer goes back to the one who asked.
/// </summary>
internal class PipeCom
{
    private readonly Client _pipeClient;
    public string Name => _pipeClient.Name;
    public Func<Packet, Task<IPacketData>>? CommandFunc { get; set; }
    public Action<Packet, Client>? CommandAction { get; set; }

    public PipeCom(string name, Func<Packet, Task<IPacketData>>? commandFunc)
    {
        _pipeClient = new Client(name, GetAssemblyGuid());
        CommandFunc = commandFunc;
    }

    public Task Start()
    {
        _pipeClient.DataReceived += PipeClient_DataReceived;
        _pipeClient.Error += (_, s) => Logger.WriteError($"pipe {Name}: {s}");
        return _pipeClient.Connect();
    }

    public void Stop() => _pipeClient.Close();

    private async void PipeClient_DataReceived(object sender, Client.PipeEventArgs e)
    {
        try
        {
            if (CommandAction != null)
                CommandAction(e.PData, _pipeClient);
            else if (CommandFunc != null)
                Send(e.PData.Reply(await CommandFunc(e.PData)), _pipeClient);
        }
        catch (Exception ex)
        {
            Logger.WriteError(Name, ex);
        }
    }

    public static void Send(Packet packet, Client client)
    {
        client.Send(packet);
    }

    /// <summary>Whether path is a full path to a program: rooted, with a file name and no invalid characters.</summary>
    public static bool CheckPath(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
               Path.IsPathRooted(path) && !string.IsNullOrEmpty(Path.GetFileName(path));
    }

    //get guid from source assembly attribute
    public static string GetAssemblyGuid()
    {
        var attribute = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(GuidAttribute));
        return attribute.Value;
    }
}
