/*
 * Finds, shows, hides and moves top-level windows on request, and waits for a program's window to
 * appear so it can report it. CommandFunc answers synchronous commands, while CommandAction
 * handles a monitoring request on a worker thread and replies later through PipeCom.Send to the
 * given client. Both paths lead to FindWindow, which returns a handle at once when it has a live
 * z-order and otherwise falls into the once-per-second polling of FindHandleWithTimeOut. The
 * static subscriber list, guarded by SubscriberLock, records paths whose window was found and
 * changes how later polls treat the requested handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.ControlMonitoring;
using brarenex.pipe.Utility;
using hc_appCtrl2.IO;
using hc_appCtrl2.Model;
using brarenex.pipe;

namespace hc_appCtrl2;

public partial class AppWindowCtrl
{
    private readonly ProcessInfo? _processInfo;
    /// <summary>
    /// Static, so every instance shares one set of subscribed paths; the constructor creates it
    /// only if no instance has yet. Item3 holds the path and is the only member compared in this
    /// class.
    /// </summary>
    private static List<Subscriber>? _subscriberList;
    /// <summary>
    /// Replaced by a new one-item list each time a watcher is started, so it holds only the latest
    /// watched path.
    /// </summary>
    private static List<string>? _monitorList;
    private static readonly object SubscriberLock = new();
    /// <summary>
    /// Only MonitoringWindow sets this, disposing any previous watcher first.
    /// </summary>
    private FolderWatcher? _watcher;

    public AppWindowCtrl()
    {
        _processInfo = new ProcessInfo();
        _subscriberList ??= new List<Subscriber>();
    }

    /// <summary>
    /// Being async void, the caller cannot await this or observe its errors; results go back only
    /// as MonitoringAdd packets that carry the request's RequestId.
    /// </summary>
    internal async void CommandAction(Packet packet, Client client)
    {
        await Task.Run(() =>
        {
            // Result blocks the worker thread; a read failure surfaces as an AggregateException
            // that the continuation at the end unwraps with GetBaseException.
            var winCtrl = packet.Data1Async<WindowCtrlM>().Result;
            var path = winCtrl.Path;
            var title = winCtrl.Title;
            var className = winCtrl.ClassName;
            var winHandle = winCtrl.WinHandle;
            // Paths are compared ignoring case here, but FindHandleWithTimeOut compares them with
            // ==, so case must match there. The shared list is read and written under SubscriberLock.
            bool existed;
            lock (SubscriberLock)
                existed = _subscriberList!.Exists(s =>
                    s.Item3.Equals(path, StringComparison.CurrentCultureIgnoreCase));
            // A path that is already subscribed is refused with Code.F instead of being watched a
            // second time.
            if (!existed)
                //New Path
                if (PipeCom.CheckPath(path))
                {
                    // Set once a window is found, whether by the first check or by the watcher
                    // callback, so the timeout task below can stop waiting.
                    var me = new ManualResetEvent(false);
                    // Shared by the immediate check and the watcher's Created callback. Each call
                    // goes through FindWindow, so it can block while FindHandleWithTimeOut polls
                    // before returning Zero.
                    bool ManualEventHandler()
                    {
                        var p = FindWindow(path, title, className, winHandle, out var zOrder);
                        if (p == IntPtr.Zero) return false;
                        // Recording the path makes later FindHandleWithTimeOut calls for the same
                        // path treat it as subscribed.
                        lock (SubscriberLock) _subscriberList.Add(new Subscriber(path, zOrder, path));

                        Logger.WriteToFile(
                            $">|{title}|{className}|{Path.GetFileNameWithoutExtension(path)}|{winHandle}|{zOrder}|{winHandle}");

                        me.Set();
                        PipeCom.Send(new Packet
                        {
                            Command = Command.MonitoringAdd,
                            RequestId = packet.RequestId,
                            Code = Code.S,
                            Data1 = path
                        }, client);
                        return true;
                    }

                    // The first check runs at once, so a window that is already open is caught
                    // before any watcher starts, and then none starts.
                    var found = ManualEventHandler();
                    Logger.WriteToFile($"[Monitoring Window] {found}");
                    if (found) return;

                    // Checked only after the immediate search misses. GetDirectoryName gives the
                    // folder, e.g. C:\App\a.exe gives C:\App; if that folder is missing the
                    // request fails at once instead of starting a watcher.
                    if (!Directory.Exists(Path.GetDirectoryName(path)))
                    {
                        PipeCom.Send(new Packet
                        {
                            Command = Command.MonitoringAdd,
                            RequestId = packet.RequestId,
                            Code = Code.F,
                            Data1 = "Path not exists"
                        }, client);
                        return;
                    }

                    _monitorList = new List<string> { path };
                    var watcher = StartMonitoring(path);
                    // Each Created event retries the window search; the first success stops the
                    // watcher and removes the path from the monitor list.
                    watcher.SubscribeCreated((_, args) =>
                    {
                        Logger.WriteToFile($"↑↑↑↑↑↑↑ {args.Name} ↑↑↑↑↑↑↑");
                        if (!ManualEventHandler()) return;

                        watcher.StopMonitoring();
                        _monitorList.Remove(path);
                        Logger.Debug($"✔ StopMonitoring:watcher watcher.path：{path}");
                    });
                    Logger.Debug($"✔ start Monitoring Window:true watcher.path：{path}");

                    // Waits about 3 s, then up to 5 s more for the event; if no window is found by
                    // then, the watcher is disposed and Code.F is sent.
                    Task.Delay(3000).ContinueWith(_ =>
                    {
                        // A true wait means the window was already reported with Code.S, so
                        // nothing more is sent.
                        if (me.WaitOne(5000)) return;
                        watcher.Dispose();
                        PipeCom.Send(new Packet
                        {
                            Command = Command.MonitoringAdd,
                            RequestId = packet.RequestId,
                            Code = Code.F,
                            Data1 = "Window not found"
                        }, client);
                    });
                }
                else
                {
                    PipeCom.Send(new Packet
                    {
                        Command = Command.MonitoringAdd,
                        RequestId = packet.RequestId,
                        Code = Code.F,
                        Data1 = "Illegal path"
                    }, client);
                }
            else
                PipeCom.Send(new Packet
                {
                    Command = Command.MonitoringAdd,
                    RequestId = packet.RequestId,
                    Code = Code.F,
                    Data1 = "Aleady exists"
                }, client);
        }).ContinueWith(t =>
        {
            // a request that cannot be read is answered, not left to end the program
            if (t.Exception != null)
                PipeCom.Send(new Packet
                {
                    Command = Command.MonitoringAdd,
                    RequestId = packet.RequestId,
                    Code = Code.F,
                    Data1 = t.Exception.GetBaseException().Message
                }, client);
        });
    }

    /// <summary>
    /// Unlike CommandAction, this returns its reply to the awaiting caller instead of sending it. A
    /// window that is not found leaves the reply's data empty or zero instead of failing the
    /// command.
    /// </summary>
    internal async Task<IPacketData> CommandFunc(Packet packet)
    {
        var packetData = new PacketData();
        switch (packet.Command)
        {
            case Command.SetWindowPos:
                // Declared in the first section and reused by the later ones, since all switch
                // sections share one scope.
                WindowCtrlM winCtrl;
                {
                    winCtrl = await packet.Data1Async<WindowCtrlM>();
                    SetWindowPos(winCtrl);
                    break;
                }
            case Command.GetWindowInfo:
                // Data1 arrives as an int and is cast to a handle; the reply data is null when no
                // pid is found for it.
                packetData.Data = GetWindowInfo((IntPtr)await packet.Data1Async<int>(), true);
                break;
            case Command.GetWindowHandle:
                {
                    winCtrl = await packet.Data1Async<WindowCtrlM>();
                    var handle = FindWindow(winCtrl.Path, winCtrl.Title, winCtrl.ClassName, winCtrl.WinHandle, out var zOrder);
                    // Zero when the search failed; ZOrder is then the -1 that
                    // FindHandleWithTimeOut sets when its polling ends.
                    winCtrl.WinHandle = handle.ToInt32();
                    winCtrl.ZOrder = zOrder;
                    packetData.Data = winCtrl;
                    break;
                }
            case Command.HideWindow:
                {
                    winCtrl = await packet.Data1Async<WindowCtrlM>();
                    var handle = FindWindow(winCtrl.Path, winCtrl.Title, winCtrl.ClassName, winCtrl.WinHandle, out _);
                    // A Data2 of 1 hides the window; any other value shows it.
                    if (handle != IntPtr.Zero)
                        WinAPI.ShowWindow(handle, packet.Data2 == 1 ? WinAPI.SW_HIDE : WinAPI.SW_SHOW);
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
    /// Visibility is applied even when no size is given; a zero Width or Height returns before any
    /// move or resize.
    /// </summary>
    public void SetWindowPos(WindowCtrlM winCtrl)
    {
        var handle = FindWindow(winCtrl.Path, winCtrl.Title, winCtrl.ClassName, winCtrl.WinHandle, out _);
        if (handle != IntPtr.Zero)
        {
            if (winCtrl.Visible is not null)
                WinAPI.ShowWindow(handle, (bool)winCtrl.Visible ? WinAPI.SW_SHOW : WinAPI.SW_HIDE);
            if (winCtrl.Width == 0 || winCtrl.Height == 0)
                return;

            // An X of 0 means centered, but only when RECT.GetWindowSize returns a size for the
            // handle; Y below is centered regardless. Example: screen width 1920 and Width 800
            // give X = (1920 - 800) / 2 = 560.
            if (RECT.GetWindowSize(handle) is { } nowSize)
                if (winCtrl.X == 0)
                    winCtrl.X = (int)((SystemParameters.ScreenWidth - winCtrl.Width) / 2.0);

            if (winCtrl.Y == 0)
                winCtrl.Y = (int)((SystemParameters.ScreenHeight - winCtrl.Height) / 2.0);

            WinAPI.SetWindowPos(handle, IntPtr.Zero, winCtrl.X, winCtrl.Y, winCtrl.Width, winCtrl.Height, 0);
        }
    }

    public WindowInfoM? GetWindowInfo(IntPtr handle, bool withPath)
    {
        _processInfo!.GetWindowInfo(handle, out var pid, out var path, out var top, out var left, out var height,
            out var width);
        // A zero pid is taken as no window, so the caller gets null instead of a record of zeros.
        if (pid == IntPtr.Zero) return null;
        return new WindowInfoM
        {
            Handle = handle.ToInt32(),
            Pid = pid.ToInt32(),
            Path = path,
            Top = top,
            Left = left,
            Height = height,
            Width = width
        };
    }

    /// <summary>
    /// Dictionary keys are used as process ids. The query is deferred, so processes are opened only
    /// when the result is enumerated, and GetProcessById or MainModule can throw then for a process
    /// that has exited or cannot be inspected.
    /// </summary>
    public IEnumerable<IntPtr> GetWindowHandleViaPath(string path)
    {
        var dic = _processInfo!.GetWindowHandleAndZOrder(false);
        return (from item in dic
                let pro = Process.GetProcessById(item.Key.ToInt32())
                select pro)
            .Where(pro => pro.MainModule is not null && pro.MainModule.FileName.Equals(path,
                StringComparison.OrdinalIgnoreCase))
            .Select(pro => pro.MainWindowHandle);
    }

    /// <summary>
    /// Polls once a second for a window that matches path, title and class. The search stops when a
    /// handle is found, or when a round runs more than 60 s after the first miss.
    /// </summary>
    private IntPtr FindHandleWithTimeOut(WindowCtrlM winCtrl, out int zOrder)
    {
        var handle = IntPtr.Zero;
        var win = winCtrl.WinHandle;
        var date = DateTime.MinValue;
        // date stays MinValue until the first miss, so the 60 s are counted from that miss and not
        // from the call.
        while (date == DateTime.MinValue || (DateTime.Now - date).TotalSeconds <= 60)
        {
            bool subscribed;
            lock (SubscriberLock) subscribed = _subscriberList!.Exists(s => s.Item3 == winCtrl.Path);
            if (winCtrl.IsAppCtrl)
            {
                // For app-control requests a subscribed path resets the clock each round, so the
                // search does not time out while the path stays subscribed.
                if (subscribed)
                    date = DateTime.MinValue;
            }
            else
            {
                // Other requests drop the given handle for this round while the path is subscribed
                // and search by path, title and class alone; the handle is put back after the
                // wait.
                if (winCtrl.WinHandle != 0)
                    if (subscribed)
                        winCtrl.WinHandle = 0;
            }

            handle = FindHandle(winCtrl.Path, winCtrl.Title, winCtrl.ClassName, winCtrl.WinHandle, false);
            if (handle != IntPtr.Zero)
            {
                // If SearchWindow gives no z-order, the loop ends and the found handle is returned
                // with zOrder -1.
                if (SearchWindow(handle).Item2 is not { } foundZOrder) break;
                zOrder = foundZOrder;
                return handle;
            }

            if (date == DateTime.MinValue)
                date = DateTime.Now;

            // Blocks the calling thread for the one-second pause between rounds.
            Task.Delay(1000).Wait();
            if (winCtrl.IsAppCtrl) continue;
            winCtrl.WinHandle = win;
        }

        zOrder = -1;
        return handle;
    }

    public IntPtr FindWindow(string path, string? title,string className, int winHandle, out int zOrder)
    {
        // The handle is returned without any check, with z-order 0.
        if (path.Equals("tab", StringComparison.OrdinalIgnoreCase)) //app only
        {
            zOrder = 0;
            return (IntPtr)winHandle;
        }

        // A nonzero handle whose z-order is not -1 is taken as still present and returned without
        // a search; otherwise the polling search runs.
        if (winHandle != 0)
        {
            var currentZOrder = _processInfo!.GetZOrder(winHandle);
            if (currentZOrder != -1)
            {
                zOrder = currentZOrder;
                return (IntPtr)winHandle;
            }
        }

        var winCtrl = new WindowCtrlM((IntPtr)winHandle,path, title, className);
        return FindHandleWithTimeOut(winCtrl, out zOrder);
    }

    /// <summary>
    /// Same handle check as the overload above, but the search uses an empty path and discards the
    /// z-order.
    /// </summary>
    public IntPtr FindWindow(string? title, string className, int winHandle = 0)
    {
        if (winHandle != 0)
        {
            var currentZOrder = _processInfo!.GetZOrder(winHandle);
            if (currentZOrder != -1)
                return (IntPtr)winHandle;
        }

        var winCtrl = new WindowCtrlM((IntPtr)winHandle, string.Empty, title,className);
        return FindHandleWithTimeOut(winCtrl, out _);
    }

    public void MonitoringWindow()
    {
        // Watches a fixed folder with an empty handler; a later call replaces the watcher.
        var s = @"c:\Windows";
        // Used only in the console line below.
        var dir = new DirectoryInfo(s);
        EventHandler<ControlEventArgs> handlerCreated = (_, _) => { };
        // Disposing first keeps only one watcher alive through _watcher when this is called again.
        _watcher?.Dispose();
        var watcher = _watcher = StartMonitoring(s);
        watcher.SubscribeCreated(handlerCreated);
        Console.WriteLine($"dir:{dir},start:true");
    }

}
