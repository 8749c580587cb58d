using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace hc_appControl.Monitoring
{
    /// <summary>
    /// Überwachung der Programm Instanzen
    /// </summary>
    public class ControlWindowMonitoring
    {
        #region Properties

        private CancellationTokenSource _monitoringSource;

        /// <summary>
        /// Liste der Überwachten Programme
        /// </summary>
        public List<IProcessWindowInfo> AppList { get; private set; }

        /// <summary>
        /// Pause je Schleifendurchlauf der Überwachung in Millisekunden
        /// default 50
        /// </summary>
        public int MonitoringSleepInLoop { get; set; } = 50;

        /// <summary>
        /// Monitoring läuft
        /// </summary>
        public bool IsMonitoring { get; private set; }
        #endregion

        #region Events

        public event EventHandler<ControlEventArgs> AppInfoListChanged;
        public event EventHandler<ControlEventArgs> AppInfoListOnlyChanged;

        public class ControlEventArgs : EventArgs
        {
            /// <summary>
            /// Liste der Überwachten Programme
            /// </summary>
            public List<IProcessWindowInfo> AppInfoList { get; protected set; }

            public ControlEventArgs(List<IProcessWindowInfo> appInfoList)
            {
                AppInfoList = appInfoList;
            }
        }

        public ControlWindowMonitoring(List<IProcessWindowInfo> appList)
        {
            AppList = appList;
        }

        public ControlWindowMonitoring()
        {
        }
        #endregion

        #region Start/Stop

        /// <summary>
        /// Start Überwachung
        /// </summary>
        public void Start(List<IProcessWindowInfo> appList)
        {
            AppList = appList;
            Start();
        }

        /// <summary>
        /// Start Überwachung
        /// </summary>
        public async void Start()
        {
            // A second Start only goes ahead once the previous token has been cancelled; before
            // the first run there is no source yet.
            if (_monitoringSource != null && !_monitoringSource.IsCancellationRequested)
            {
                Logger.Write("StartMonitoring > läuft bereits, kann nur einmal gestartet werden.");
                return;
            }
            Logger.Write("StartMonitoring > Start");

            try
            {
                IsMonitoring = true;
                await GetActiveAppInfo();
                IsMonitoring = false;
            }
            catch (Exception ex)
            {
                Logger.WriteError("Monitoring > " + ex.Message);
                // Cancelling lets the recursive Start pass the running guard and begin a new loop
                // after any error.
                _monitoringSource?.Cancel();
                Start();
            }
        }

        /// <summary>
        /// Stop Überwachung
        /// </summary>
        public void Stop()
        {
            if (_monitoringSource != null && _monitoringSource.IsCancellationRequested)
            {
                Logger.Write("StartMonitoring > wurde bereits beendet.");
                return;
            }

            Logger.Write("StartMonitoring > Close");
            _monitoringSource?.Cancel();
            IsMonitoring = false;
        }
        #endregion

        /// <summary>
        /// Aktuellen Status der laufenden Instanzen holen.
        /// </summary>
        public async Task GetActiveAppInfo()
        {
            // A new token source is created for every run, so Stop only affects the loop that is
            // currently running; the loop keeps its own, so a loop stopped before a new Start still ends.
            var source = _monitoringSource = new CancellationTokenSource();
            await Task.Run(() =>
            {
                var monApiAppListOld = "";
                var isChange = false;

                while (true)
                {
                    if (source.Token.IsCancellationRequested)
                    {
                        Logger.Write("GetActiveAppInfo > Benutzer Abbruch");
                        return;
                    }

                    lock (this)
                    {
                        // With no list, no entries, or no entry holding a handle, the loop waits
                        // without scanning windows or raising events.
                        if (AppList == null || AppList.Count <= 0 || AppList.All(s => s.Handle == 0) )
                        {
                            Thread.Sleep(MonitoringSleepInLoop);
                            continue;
                        }

                        // letzten Stand der Überwachung für Änderungen zwischenspeichern, je Eintrag (Namen können doppelt sein)
                        var hashAppInfoTempList = AppList.Select(cx => new KeyValuePair<IProcessWindowInfo, Changes>(cx,
                            new Changes { HashCode = cx.GetHashCode(), Handle = cx.Handle, ExistChanges = false })).ToList();

                        // Aktuelle offene Fenster mit der Klasse holen
                        var currentWindowsStandard = WindowInfo.GetListAllWindowsHandleAndZOrder().ToArray();                        
                        var currentHandle = WinApi.GetForegroundWindow();
                        foreach (var appInfo in AppList.Where(ex => ex.WindowExist))
                        {
                            // -1 marks an entry whose window is no longer in the current window
                            // list.
                            appInfo.ZOrder = -1;

                            // Aktuelle Instanz in den Offenen Fenstern suchen
                            var hwndInList = currentWindowsStandard.FirstOrDefault(ss => (int)ss.Key == appInfo.Handle);
                            // FirstOrDefault returns a pair with a zero key when no window matches
                            // the handle.
                            if (hwndInList.Key == IntPtr.Zero)
                            {
                                ControlHelper.CopyValueIWindow(appInfo, null);
                                continue;
                            }

                            appInfo.ZOrder = hwndInList.Value;
                            ControlHelper.SetPropertyWindowInfo(appInfo);

                            // Aktiv Status anhand aktuellen Handle ermitteln
                            appInfo.IsActive = hwndInList.Key == currentHandle;

                            // ist eine Änderung vorhanden?
                            var hashValue = hashAppInfoTempList.FirstOrDefault(ss => ss.Key == appInfo);
                            // Changes is a class, so setting ExistChanges here updates the entry
                            // stored in the dictionary.
                            if (appInfo.GetHashCode() != hashValue.Value.HashCode)
                            {
                                isChange = true;
                                hashValue.Value.ExistChanges = true;
                            }
                        }

                        // Sortieren nach Z-Order
                        var monApiAppList = AppList
                            .OrderByDescending(s => s.WindowExist)
                            .ThenBy(s => s.ZOrder)
                            .ToList();

                        // ist die Liste identisch?
                        if (monApiAppList.First().Name != monApiAppListOld)
                        {
                            isChange = true;
                        }

                        // The pause happens while the lock is held, so other code locking this
                        // instance waits the full interval.
                        Thread.Sleep(MonitoringSleepInLoop);

                        //Auswertung ob Änderung vorhanden?
                        if (!isChange)
                        {
                            continue;
                        }

                        monApiAppListOld = monApiAppList.First().Name;
                        AppInfoListChanged?.Invoke(this, new ControlEventArgs(monApiAppList));

                        // Entries whose hash changed in this pass; an order change alone marks
                        // none of them.
                        var wList = monApiAppList.Where(item => hashAppInfoTempList.Any(i => i.Key == item && i.Value.ExistChanges)).ToList();
                        // If only the front entry changed, receivers get the full sorted list
                        // instead of an empty one.
                        if (wList.Count == 0)
                        {
                            wList = monApiAppList;
                        }

                        AppInfoListOnlyChanged?.Invoke(this, new ControlEventArgs(wList.ToList()));

                        // Reset here, because the continue above skips this line when nothing
                        // changed.
                        isChange = false;
                    }
                }
            }, source.Token);


        }

        /// <summary>
        /// Hash Codes 
        /// </summary>
        private class Changes
        {
            public int HashCode { get; set; }
            public int Handle { get; set; }
            public bool ExistChanges { get; set; }
        }
    }
}
