using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;

namespace hc_appControl
{
    /// <summary>
    /// Polls the windows of the programs in AppList on a background task and raises
    /// AppInfoListChanged when visibility, activity, show state or the front program changes.
    /// </summary>
    public class ControlMonitoring
    {
        public List<IProcessWindowInfo> AppList { get; private set; }
        private CancellationTokenSource _monitoringSource;
        public event EventHandler<ControlEventArgs> AppInfoListChanged;
        /// <summary>
        /// Pause in milliseconds between polling passes; it also sets how quickly a change is seen.
        /// </summary>
        public int MonitoringSleepInLoop { get; set; } = 50;
        public bool IsMonitoring { get; private set; }
        public ControlMonitoring()
        {

        }

        public ControlMonitoring(List<IProcessWindowInfo> appList)
        {
            AppList = appList;
        }

        public class ControlEventArgs : EventArgs
        {
            public List<IProcessWindowInfo> AppInfoList { get; protected set; }

            public ControlEventArgs(List<IProcessWindowInfo> appInfoList)
            {
                this.AppInfoList = appInfoList;
            }

        }
        /// <summary>
        /// Überwachen der der als parameter übergebenen Anwendungen, parameter List kann auch über konstruktor gesetzt werden
        /// </summary>

        public void Start(List<IProcessWindowInfo> appList)
        {
            AppList = appList;
            Start();
        }
        /// <summary>
        /// Oeberwachung des Programm starten, 
        /// </summary>
        public async void Start()
        {
            // A source that exists and is not cancelled means a loop is already running, so a
            // second Start returns without starting another loop.
            if (_monitoringSource != null && !_monitoringSource.IsCancellationRequested)
            {
                Logger.Write("StartMonitoring > läuft bereits, kann nur einmal gestartet werden.");
                return;
            }

            Logger.Write("StartMonitoring > Start");
            try
            {
                IsMonitoring = true;
                // IsMonitoring stays true until the polling task ends, which only happens after a
                // cancel.
                await GetActiveAppInfo();
                IsMonitoring = false;
            }
            catch (Exception e)
            {
                Logger.WriteError($"Monitoring > {e.Message}");
                // After an error the running source is cancelled first, so the Start call that
                // follows passes its guard and opens a new loop.
                _monitoringSource?.Cancel();
                Start();
            }

        }
        /// <summary>
        /// StartMonitoring beenden
        /// </summary>
        public void Stop()
        {
            // Stop only logs and returns when the source has already been cancelled. When Start
            // was never called, it logs and sets IsMonitoring to false.
            if (_monitoringSource != null && _monitoringSource.IsCancellationRequested)
            {
                Logger.Write("StartMonitoring > wurde bereits beendet.");
                return;
            }

            Logger.Write("StartMonitoring > Close");
            _monitoringSource?.Cancel();
            IsMonitoring = false;
        }
        /// <summary>
        /// liest laufende Prozesse gemäß appList aus und bestimme die Background- Handle und ZOrder
        /// mit Monitoring.AppInfoListChanged;, ControlWindow.SetBackgroundWindow kann hier ermittel werden
        /// </summary>
        public async Task GetActiveAppInfo()
        {
            // Each run creates a new source, so Start and Stop always act on the most recent loop;
            // the loop keeps its own, so a loop stopped before a new Start still ends.
            var source = _monitoringSource = new CancellationTokenSource();
            var existChanges = false;

            await Task.Run(() =>
            {
                // The name is empty at the beginning, so the first pass that finds windows always
                // counts as a change and raises the event once.
                var oldFirstAppName = "";
                while (true)
                {
                    if (source.Token.IsCancellationRequested)
                    {
                        Logger.Write("GetActiveAppInfo > Benutzer Abbruch");
                        return;
                    }

                    // The whole pass runs under this lock, including the sleep. Other code that
                    // locks this object waits for up to one full interval.
                    lock (this)
                    {

                        // No list, an empty list, or a list where no entry has a window handle
                        // yet, is polled again after the interval without comparing anything.
                        if (AppList == null || AppList.Count <= 0 || AppList.All(s => s.Handle == 0))
                        {
                            Thread.Sleep(MonitoringSleepInLoop);
                            continue;
                        }

                        // Snapshot of the values before this pass, kept so that changes can be
                        // found after the entries are updated in place.
                        var appInfoListOld = AppList
                            .Select(o => new
                            {
                                o.Name,
                                o.ShowState,
                                o.IsHide,
                                o.IsActive,
                                o.Handle,
                                o.WindowExist
                            })
                            .ToList();



                        var winOrderList = WindowInfo.GetListAllWindowsHandleAndZOrder().ToArray();
                        var handleActive = WinApi.GetForegroundWindow();


                        // Only entries with an existing window are refreshed. ZOrder is reset to
                        // -1 so that a window missing from the enumeration sorts before the found
                        // ones.
                        foreach (var appInfo in AppList.Where(info => info.WindowExist))
                        {
                            appInfo.ZOrder = -1;
                            var order = winOrderList.FirstOrDefault(ss => (int)ss.Key == appInfo.Handle);
                            // A Key of zero means FirstOrDefault found nothing, so the handle is
                            // no longer in the window list.
                            if (order.Key != IntPtr.Zero)
                            {
                                appInfo.ZOrder = order.Value;
                                ControlHelper.SetPropertyWindowInfo(appInfo);
                                var item = appInfoListOld.FirstOrDefault(ss => ss.Name == appInfo.Name);
                                appInfo.IsActive = order.Key == handleActive;

                                // If the entry has no snapshot, item is null and this comparison
                                // counts as a change, so the later branches never dereference
                                // null.
                                if (appInfo.IsHide != item?.IsHide)
                                {
                                    existChanges = true;
                                    Logger.Write("ControlMonitoring > IsHide is changed > " + appInfo.PathProgramViaWindow);
                                }
                                else if (appInfo.WindowExist != item.WindowExist)
                                {
                                    existChanges = true;
                                    Logger.Write("ControlMonitoring > WindowExist is changed > " + appInfo.PathProgramViaWindow);
                                }
                                else if (appInfo.IsActive != item.IsActive)
                                {
                                    existChanges = true;
                                    Logger.Write("ControlMonitoring > IsActive is changed > " + appInfo.PathProgramViaWindow);
                                }
                                else if (appInfo.ShowState != item.ShowState)//winInfo.IsHung und !WindowExist wird hier ueberhaupt nicht berücksichtigt da nur ein Reset mit min
                                {
                                    existChanges = true;

                                    Logger.Write("ControlMonitoring > ShowState is changed > " + appInfo.PathProgramViaWindow);
                                }
                            }
                            else
                            {
                                ControlHelper.CopyValueIWindow(appInfo);
                            }
                        }

                        // Entries whose window exists, or whose state is unchanged or maximised, come
                        // first, then lower ZOrder. For example, existing windows with ZOrder 3
                        // and 1 sort as 1 and then 3, after any -1 entries.
                        var appInfoList = AppList
                            .OrderByDescending(s => s.WindowExist || s.ShowState == ShowFlag.Unchanged ||
                                                   s.ShowState == ShowFlag.Maximized)
                            .ThenBy(s => s.ZOrder)
                            .ToList();
                        // First throws when the list is empty. The earlier check on AppList.Count
                        // prevents that.
                        if (appInfoList.First().Name != oldFirstAppName)
                        {
                            existChanges = true;
                            Logger.Write($"Z-Order is changed > {appInfoList.First().PathProgramViaWindow}");
                        }

                        Thread.Sleep(MonitoringSleepInLoop);

                        // The event is raised only after a change. It runs on the polling thread
                        // while the lock is held.
                        if (!existChanges)
                            continue;

                        oldFirstAppName = appInfoList.First().Name;
                        AppInfoListChanged?.Invoke(this, new ControlEventArgs(appInfoList));
                        existChanges = false;
                    }
                }
            }, source.Token);
        }
        /// <summary>
        /// Packs the state into one number. ShowState goes in the hundreds and the flags add 1, 2, 4
        /// and 8. For example, ShowState 3 that is active and exists gives (10+3)*100+2+4 = 1306.
        /// </summary>
        public int SpezialHash(IProcessWindowInfo winInfo) =>
            (10 + (int)winInfo.ShowState) * 100
            + (winInfo.IsHide ? 1 : 0)
            + (winInfo.WindowExist ? 2 : 0)
            + (winInfo.IsActive ? 4 : 0)
            + (winInfo.IsHung ? 8 : 0);
    }
}
