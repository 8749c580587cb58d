using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.ControlMonitoring;
using hc_appCtrl2.IO;
using hc_appCtrl2.Model;
using brarenex.pipe;

namespace hc_appCtrl2;

/// <summary>
/// Serves process requests from the pipe: resolves a process id from a window handle, path or id,
/// and lists running processes.
/// </summary>
public class AppProcessCtrl
{
    private readonly ProcessInfo? _processInfo;

    public AppProcessCtrl()
    {
        _processInfo = new ProcessInfo();
        Logger.WriteToFile($"{Environment.NewLine}↓↓↓↓↓ AppCtrl START ↓↓↓↓↓");
    }

    /// <summary>
    /// Unknown commands get Code.F with "not command"; IsAppCtrl answers with an empty success
    /// packet.
    /// </summary>
    internal async Task<IPacketData> CommandFunc(Packet packet)
    {
        var packetData = new PacketData();
        switch (packet.Command)
        {
            case Command.GetProcessInfo:
                {
                    var processCtrl = await packet.Data1Async<ProcessCtrlM>();
                    var processId = 0;
                    // A nonzero window handle takes precedence over path and id; if no process
                    // owns it, the reply carries pid 0.
                    if (processCtrl.WinHandleCtrl != 0)
                    {
                        var process1 = _processInfo!.FindProcessWithWindowHandle(processCtrl.WinHandleCtrl, out _);
                        if (process1 is not null)
                        {
                            Logger.Debug($"console transfer window. pid: {processCtrl.ProcessId} -> {process1.Id}");
                            processId = process1.Id;
                        }
                    }
                    else
                    {
                        var process1 = FindProcess(processCtrl);
                        if (process1 is not null)
                            processId = process1.Id;
                    }

                    // The reply echoes the request's path, parameters and name, so a caller can
                    // match it even when ProcessId is 0.
                    packetData.Data = new ProcessCtrlM
                    {
                        ProcessId = processId,
                        ProcessPath = processCtrl.ProcessPath,
                        Parameters = processCtrl.Parameters,
                        ProcessName = processCtrl.ProcessName
                    };
                    break;
                }
            case Command.IsAppCtrl:
                {
                    break;
                }
            case Command.GetProcessList:
                {
                    // Deferred Select: each process is read only when the packet data is
                    // enumerated, not here.
                    var data = Process.GetProcesses().Select(GetProcessInfoM);
                    packetData.Data = data;
                    break;
                }
            default:
                packetData.Code = Code.F;
                packetData.Message = "not command";
                break;
        }

        return packetData;
    }

    /// <summary>
    /// Process properties can throw for exited or protected processes, so each one is read on its
    /// own and falls back to empty, DateTime.MinValue or 0.
    /// </summary>
    private static ProcessInfoM GetProcessInfoM(Process process)
    {
        string title;
        string processName;
        var exitCode = 0;
        var date1 = DateTime.MinValue;
        // ReSharper disable once EmptyGeneralCatchClause
        try
        {
            title = process.MainWindowTitle;
        }
        catch
        {
            title = string.Empty;
        }

        try
        {
            processName = process.ProcessName;
        }
        catch
        {
            processName = string.Empty;
        }

        try
        {
            date1 = process.StartTime;
        }
        catch (Exception)
        {
        }

        try
        {
            // ExitCode throws while the process is still running, so live processes report 0.
            exitCode = process.ExitCode;
        }
        catch (Exception)
        {
        }

        return new ProcessInfoM
        {
            ProcessName = processName,
            MainWindowTitle = title,
            StartTime = date1,
            ExitCode = exitCode
        };
    }

    /// <summary>
    /// With a known pid, tries the path match, then the pid among the path matches, then the window
    /// handle; otherwise, or if all of those miss, it falls back to the path match with onlyIfSingle false.
    /// </summary>
    public Process? FindProcess(ProcessCtrlM processCtrl)
    {
        Process? r;
        if (processCtrl.ProcessId != 0)
        {
            r = _processInfo!.FindProcessWithPath(processCtrl.ProcessPath, out var processes, true);
            if (r is not null)
                return r;
            r = processes.Find(i => i.Id == processCtrl.ProcessId);
            if (r is not null)
                return r;
            r = _processInfo.FindProcessWithWindowHandle(processCtrl.WinHandleCtrl, out _);
            if (r is not null)
                return r;
        }


        return _processInfo!.FindProcessWithPath(processCtrl.ProcessPath, out _,onlyIfSingle: false);
    }
}
