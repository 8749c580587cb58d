/*
 * Listens from its constructor to system-wide WinEvents for foreground, minimize, move or size,
 * create, destroy and location changes, skipping its own process. It keeps one WindowProperty
 * record for each window it reports. Windows join tracking through AddHandle(IntPtr). WinEventProc
 * keeps only events for whole windows, refreshes a tracked window's record through
 * UpdateWindowProperty and raises WindowHookEvent. When the foreground moves to an untracked
 * window, the tracked window loses its foreground mark. A timer prints the callback count every
 * ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace hc_appControl.Control_WindowAndProgram {
    public class WindowHook : IDisposable {
        /// <summary>
        /// Without the in-context flag, the hooks are out of context, so events reach the thread
        /// that installed them, and that thread needs a message loop.
        /// </summary>
        private const uint WINEVENT_SKIPOWNPROCESS = 2;
        /// <summary>
        /// Held in a field of each hook so the delegate passed to SetWinEventHook stays reachable while
        /// its native hooks can still call it.
        /// </summary>
        private WinApi.WinEventDelegate _procDelegate; // prevent delegate be garbage collected...
        /// <summary>
        /// The windows being tracked, at most one of them marked as foreground.
        /// </summary>
        private readonly List<WinHookSetting> _winHookSettingList;
        /// <summary>
        /// Every handle returned by SetWinEventHook, used by ClearHookHandleList to unhook.
        /// </summary>
        private readonly List<IntPtr> _hookHandleList;
        /// <summary>
        /// Set once a window has been tracked. Together with an empty tracked list, it makes
        /// WinEventProc unhook everything.
        /// </summary>
        private bool _foregroundIsInit;
        /// <summary>
        /// Counts every callback, even filtered ones, and is reset by the timer.
        /// </summary>
        private int _paketCnt;
        private Timer timer;

        /// <summary>
        /// Used to turn an event's millisecond tick time into a DateTime.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        #region Constructor

        public WindowHook() {
            // One delegate instance is created and passed to every hook.
            _procDelegate = WinEventProc;
            _winHookSettingList = new();
            _hookHandleList = new();
            WindowPropertyList = new();
            timer = new();
            timer.Interval = 10000;
            timer.Elapsed += (sender, args) => {
                Console.WriteLine($"Pakete in 10sec {_paketCnt}");
                _paketCnt = 0;
            };
            timer.Start();


            // A zero handle leaves processId at 0, so each of these six hooks covers all
            // processes. A start and end pair covers every event code between them.
            AddHandle(IntPtr.Zero, EventConstants.Foreground, EventConstants.Foreground, WINEVENT_SKIPOWNPROCESS);
            AddHandle(IntPtr.Zero, EventConstants.MinimizeStart, EventConstants.MinimizeEnd, WINEVENT_SKIPOWNPROCESS);
            AddHandle(IntPtr.Zero, EventConstants.MoveSizeStart, EventConstants.MoveSizeEnd, WINEVENT_SKIPOWNPROCESS);
            AddHandle(IntPtr.Zero, EventConstants.Destroy, EventConstants.Destroy, WINEVENT_SKIPOWNPROCESS);
            AddHandle(IntPtr.Zero, EventConstants.Create, EventConstants.Create, WINEVENT_SKIPOWNPROCESS);
            AddHandle(IntPtr.Zero, EventConstants.LocationChange, EventConstants.LocationChange, WINEVENT_SKIPOWNPROCESS);
        }

        public event EventHandler<WindowHookEventArgs> WindowHookEvent;
        public List<WindowProperty> WindowPropertyList { get; set; }

        public bool ScanAllEnabled { get; set; }

        #endregion

        #region Public

        public void AddHandle(IntPtr winHandle) {
            // A duplicate is only logged and is not added again.
            if (_winHookSettingList.Any(item => item.WindowHandle == winHandle)) {
                Logger.Write("windowHandle exist in List");
                return;
            }

            if (!WinApi.IsWindow(winHandle)) {
                Logger.Write("window not exist");
                return;
            }

            _winHookSettingList.Add(new(winHandle));
            // Records the window's current state at once and raises WindowHookEvent with event
            // code 0xFFFF and event time 0.
            UpdateWindowProperty(winHandle, 0, 0xFFFF, true, false);

            if (_foregroundIsInit) {
                return;
            }

            _foregroundIsInit = true;
        }

        public void ScanAll() {
            ScanAllEnabled = true;
        }

        public void AddHandleList(IEnumerable<IntPtr> handleList) {
            foreach (var handle in handleList) {
                AddHandle(handle);
            }
        }

        /// <summary>
        /// When processId stays 0 because the lookup failed, the hook still covers all processes.
        /// </summary>
        public void AddHandle(IntPtr winHandle, EventConstants startEvent, EventConstants stopEvent, uint dwFlags) {
            var processId = 0;
            if (winHandle != IntPtr.Zero) {
                processId = ProcessInfo.GetWindowProcessId(winHandle);
                if (processId == 0) {
                    Logger.Write($"process not found {winHandle}");
                }
            }

            _hookHandleList.Add(WinApi.SetWinEventHook((uint) startEvent, (uint) stopEvent, IntPtr.Zero, _procDelegate, (uint) processId, 0, dwFlags));
        }


        /// <summary>
        /// An unknown handle gives null and nothing changes. The window's WindowProperty record
        /// stays in the list, and no event is raised.
        /// </summary>
        public void RemoveHandle(IntPtr handle) {
                var search = _winHookSettingList.FirstOrDefault(i => i.WindowHandle == handle);
                _winHookSettingList.Remove(search);
        }

        #endregion

        #region Private

        private void WinEventProc(IntPtr hWinEventHook,
                                  uint eventType,
                                  IntPtr hwnd,
                                  int idObject,
                                  int idChild,
                                  uint dwEventThread,
                                  uint dwmsEventTime) {
            try {
                _paketCnt++;
                // Only the window object itself passes, with object id 0 and no child. Events for
                // child elements are dropped.
                if (hwnd == IntPtr.Zero || idChild > 0 || !(idObject == 0)) {
                    return;
                }

                // Runs once the last tracked window is gone. It unhooks all hooks, including the
                // six from the constructor, and AddHandle(IntPtr) does not install them again.
                if (_winHookSettingList.Count == 0 && _foregroundIsInit) {
                    ClearHookHandleList();
                    _foregroundIsInit = false;
                    return;
                }

                var isInHandleList = _winHookSettingList.FirstOrDefault(i => i.WindowHandle == hwnd);

                if (isInHandleList != null) {
                    var winExist = true;
                    // A foreground event moves the foreground mark so that only this tracked
                    // window holds it.
                    if (eventType == WinApi.EVENT_SYSTEM_FOREGROUND) {
                        foreach (var hookSetting in _winHookSettingList) {
                            hookSetting.IsForeground = false;
                        }

                        isInHandleList.IsForeground = true;
                    }

                    // A destroyed window leaves the tracked list, but its record is still updated,
                    // with WindowExist false.
                    if (eventType == WinApi.EVENT_OBJECT_DESTROY) {
                        _winHookSettingList.Remove(isInHandleList);
                        winExist = false;
                    }

                    UpdateWindowProperty(hwnd, dwmsEventTime, eventType, winExist, isInHandleList.IsForeground);
                    return;
                }

                // The foreground moved to an untracked window. The previously foreground tracked
                // window gets an update under its own handle with isForeground false.
                if (eventType == WinApi.EVENT_SYSTEM_FOREGROUND) {
                    var foreground = _winHookSettingList.FirstOrDefault(i => i.IsForeground);
                    if (foreground != null) {
                        foreground.IsForeground = false;
                        UpdateWindowProperty(foreground.WindowHandle, dwmsEventTime, eventType, true, false);
                    }
                }
            } catch (Exception e) {
                // Exceptions thrown by WindowHookEvent handlers also land here, because the event
                // is raised inside this try.
                Console.WriteLine(e);
            }
        }

        private void RemoveItemFromHookSettingList(uint time) {
            // Tracked windows that no longer exist are each removed and reported as destroyed,
            // with WindowExist false.
            var removeList = _winHookSettingList.Where(i => !WinApi.IsWindow(i.WindowHandle)).ToList();

            if (!removeList.Any()) {
                return;
            }

            foreach (var item in removeList) {
                _winHookSettingList.Remove(item);
                UpdateWindowProperty(item.WindowHandle, time, WinApi.EVENT_OBJECT_DESTROY, false, false);
            }
        }

        private void UpdateWindowProperty(IntPtr  handle,
                                          uint     dateTime,
                                          uint     winEvent,
                                          bool     winExist,
                                          bool     isForeground) {
            WindowInfo.State(handle, out _, out var showFlag, out var size, out var pos, out var isIconHide);
            var getWindowProperty = WindowPropertyList.FirstOrDefault(i => i.Handle == handle);
            if (getWindowProperty == null) {
                // A new record starts as Unchanged, so its first update reports ShowFlagChanged
                // true unless the window's state is also Unchanged.
                getWindowProperty = new() { Handle = handle, ShowFlag = ShowFlag.Unchanged };
                WindowPropertyList.Add(getWindowProperty);
            }

            // Clears the foreground flag of every record, so at most the record updated here is
            // marked foreground.
            foreach (var windowProperty in WindowPropertyList) {
                windowProperty.IsForeground = false;
            }

            // The event time and GetTickCount64 are both millisecond ticks, and their difference
            // shifts the current time. For example, an event at tick 9,000 read at tick 9,250
            // gives now minus 250 ms. With time 0 from AddHandle and a tick count of 5,000, the
            // result is 5 seconds before now.
            getWindowProperty.LastChanges     = DateTime.Now.AddMilliseconds((int) (dateTime - (uint) GetTickCount64()));
            getWindowProperty.ShowFlagChanged = getWindowProperty.ShowFlag != showFlag;
            getWindowProperty.ShowFlag        = showFlag;
            getWindowProperty.Size            = size;
            getWindowProperty.Position        = pos;
            getWindowProperty.IsHide = isIconHide;
            getWindowProperty.IsForeground = isForeground;
            getWindowProperty.WindowExist     = winExist;

            // The arguments carry the same WindowProperty object that stays in WindowPropertyList,
            // so later updates change what handlers hold.
            WindowHookEvent?.Invoke(this, new((EventConstants) winEvent, getWindowProperty));
        }

        /// <summary>
        /// <see cref="IDisposable.Dispose"/>
        /// </summary>
        public void Dispose() {
            // Unhooks before clearing the lists, so no tracked-window state is left for a late
            // callback.
            ScanAllEnabled = false;
            ClearHookHandleList();
            _winHookSettingList.Clear();
            // Clears the delegate only after unhooking, so no native callback can arrive
            // after the delegate is gone.
            _procDelegate      = null;
            _foregroundIsInit  = false;
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// The handle list is kept, so a later call passes the same handles to UnhookWinEvent
        /// again.
        /// </summary>
        private void ClearHookHandleList() {
            foreach (var hookHandle in _hookHandleList) {
                WinApi.UnhookWinEvent(hookHandle);
            }

            Logger.Write("ClearHookHandleList");
        }

        #endregion private

        /// <summary>
        /// A tracked window and whether WinEventProc last saw it come to the foreground.
        /// </summary>
        class WinHookSetting {
            public IntPtr WindowHandle { get; }

            public bool IsForeground { get; set; }

            public WinHookSetting(IntPtr winHandle) {
                WindowHandle = winHandle;
            }
        }
    }

    /// <summary>
    /// The latest known state of one window, updated in place by UpdateWindowProperty.
    /// </summary>
    public class WindowProperty {
        public IntPtr    Handle           { get; set; }
        public DateTime  LastChanges      { get; set; }
        public System.Windows.Size           Size             { get; set; }
        public System.Windows.Point     Position         { get; set; }
        public ShowFlag  ShowFlag         { get; set; }
        /// <summary>
        /// True when the last update found a different show flag than the one before.
        /// </summary>
        public bool      ShowFlagChanged  { get; set; }
        public bool      IsHide  { get; set; }
        public bool      WindowExist      { get; set; }
        public bool      IsForeground     { get; set; }
    }

    public class WindowHookEventArgs : EventArgs {
        public IntPtr      Handle         { get; protected set; }
        public EventConstants EventType      { get; protected set; }
        public WindowProperty WindowProperty { get; protected set; }

        public WindowHookEventArgs(EventConstants winEvent, WindowProperty windowProperty) {
            // Handle is copied from the property record, so it always matches
            // WindowProperty.Handle at the time the event is raised.
            Handle         = windowProperty.Handle;
            EventType      = winEvent;
            WindowProperty = windowProperty;
        }
    }
}
