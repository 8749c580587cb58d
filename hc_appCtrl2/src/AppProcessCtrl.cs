/*
 * Answers process requests from a packet command: CommandFunc switches on the command, reads the
 * request body with Data1Async and fills a PacketData reply. Process lookups all go through one
 * ProcessInfo instance made in the constructor. GetProcessInfo tries the window handle first and
 * otherwise falls back to FindProcess, while GetProcessList maps each running process to a
 * ProcessInfoM. An unknown command is answered with Code.F and a message, not an exception.
 */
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

public class AppProcessCtrl
{
    /// <summary>
    /// Set once in the constructor and never reassigned, which is what the null-forgiving uses
    /// below rely on.
    /// </summary>
    private readonly ProcessInfo? _processInfo;

    public AppProcessCtrl()
    {
        _processInfo = new ProcessInfo();
        // The leading newline starts each run's marker on a fresh line of the log file.
        Logger.WriteToFile($"{Environment.NewLine}↓↓↓↓↓ AppCtrl START ↓↓↓↓↓");
    }

    internal async Task<IPacketData> CommandFunc(Packet packet)
    {
        var packetData = new PacketData();
        switch (packet.Command)
        {
            case Command.GetProcessInfo:
                {
                    var processCtrl = await packet.Data1Async<ProcessCtrlM>();
                    // Stays 0 when nothing is found, so the reply carries ProcessId 0 as the
                    // not-found result; the request's own pid is never echoed back.
                    var processId = 0;
                    // A nonzero window handle takes over the whole lookup: if that handle yields
                    // no process, FindProcess is not tried and the pid stays 0.
                    if (processCtrl.WinHandleCtrl != 0)
                    {
                        var process = _processInfo!.FindProcessWithWindowHandle(processCtrl.WinHandleCtrl, out _);
                        if (process is not null)
                        {
                            Logger.Debug($"console transfer window. pid: {processCtrl.ProcessId} -> {process.Id}");
                            processId = process.Id;
                        }
                    }
                    else
                    {
                        var process = FindProcess(processCtrl);
                        if (process is not null)
                            processId = process.Id;
                    }

                    // Only the pid comes from the lookup; path, parameters and name are copied
                    // from the request, and WinHandleCtrl is left unset in the reply.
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
                    // Returns the default PacketData as it is, so the reply only shows that this
                    // handler answered.
                    break;
                }
            case Command.GetProcessList:
                {
                    // Select is deferred, so GetProcessInfoM runs for each process when the reply
                    // data is enumerated, not at this point.
                    packetData.Data = Process.GetProcesses().Select(GetProcessInfoM);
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
    /// Each property read has its own try because Process getters throw for processes that have
    /// exited or cannot be opened, so one failure blanks only that field. Example: for a process
    /// still running, ExitCode throws, so ExitCode stays 0 while name, title and start time are
    /// kept.
    /// </summary>
    private static ProcessInfoM GetProcessInfoM(Process process)
    {
        string title;
        string processName;
        var exitCode = 0;
        // MinValue is what the reply carries when the start time cannot be read.
        var startTime = DateTime.MinValue;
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
            startTime = process.StartTime;
        }
        catch (Exception)
        {
        }

        try
        {
            exitCode = process.ExitCode;
        }
        catch (Exception)
        {
        }

        return new ProcessInfoM
        {
            ProcessName = processName,
            MainWindowTitle = title,
            StartTime = startTime,
            ExitCode = exitCode
        };
    }

    /// <summary>
    /// With a known pid, tries the path match, then the pid among the path matches, then the window
    /// handle; otherwise, or if all of those miss, it falls back to the path match with onlyIfSingle false.
    /// </summary>
    public Process? FindProcess(ProcessCtrlM processCtrl)
    {
        Process? process;
        // A pid of 0 skips all three targeted lookups and goes straight to the broad path match.
        if (processCtrl.ProcessId != 0)
        {
            process = _processInfo!.FindProcessWithPath(processCtrl.ProcessPath, out var processes, true);
            if (process is not null)
                return process;
            // Searches the list the path lookup handed back through its out parameter, so the pid
            // is only matched among the processes that lookup collected.
            process = processes.Find(i => i.Id == processCtrl.ProcessId);
            if (process is not null)
                return process;
            process = _processInfo.FindProcessWithWindowHandle(processCtrl.WinHandleCtrl, out _);
            if (process is not null)
                return process;
        }


        // Passes onlyIfSingle false, where the first path lookup passed true.
        return _processInfo!.FindProcessWithPath(processCtrl.ProcessPath, out _,onlyIfSingle: false);
    }
}
