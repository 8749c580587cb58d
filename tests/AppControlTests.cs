/*
 * Integration tests that drive hc_appControl against real X11 programs (xlogo, xclock and xeyes
 * under /usr/bin) and check the results through WinApi, ProcessInfo and WindowControl calls. They
 * cover windows found on start, groups brought to the front or sent back, gone or stopped programs
 * started again, and monitoring and hook events. xUnit makes a new instance for each test, so each
 * test gets its own Control, and Dispose stops it afterwards and kills leftover child programs.
 * App builds each program's settings, Start runs them and returns their window infos in argument
 * order, and WaitFor polls the desktop, which changes asynchronously. The last tests cover serial
 * starting under a custom SynchronizationContext, process lookups, title and class matching, and
 * Logger.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using hc_appControl;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;
using hc_appControl.Model;
using hc_appControl.Monitoring;
using Xunit;

namespace tests
{
    /// <summary>
    /// xUnit runs test classes in the same collection one after another, not in parallel, so these
    /// tests never contend for the one desktop and its foreground window.
    /// </summary>
    [Collection("desktop")]
    public class AppControlTests : IDisposable
    {
        private readonly Control _control = new Control();

        /// <summary>
        /// Runs after every test, even a failed one. Monitoring is stopped first and Stop is
        /// awaited before leftover processes are killed.
        /// </summary>
        public void Dispose()
        {
            _control.StopMonitoring();
            _control.Stop().Wait();
            var self = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcesses())
                try
                {
                    // Kills only processes that ProcessInfo reports as direct children of the test
                    // process and whose names start with "x". Any exception, such as from a
                    // process that has already exited, is swallowed so that the rest of the list
                    // is still checked.
                    if (ProcessInfo.GetParentProcessId(process.Id) == self && process.ProcessName.StartsWith("x")) process.Kill();
                }
                catch (Exception) { }
        }

        /// <summary>
        /// Name doubles as the key that Start uses to find each program's info. Unless a test
        /// changes it, the path is the program under /usr/bin.
        /// </summary>
        internal static ProcessWindowControl App(string program, string group) => new ProcessWindowControl
        {
            Name = program, GroupName = group, Path = "/usr/bin/" + program, AppFoundStrategy = AppFoundStrategy.Handle,
            WindowForegroundState = ShowFlag.Unchanged
        };

        private async Task<IProcessWindowInfo[]> Start(params ProcessWindowControl[] apps)
        {
            Assert.True(await _control.Start(apps.Cast<IControl>().ToList()));
            // Single throws if a name is missing from AppInfoList or appears twice, so the apps
            // passed in need distinct names. The result follows the argument order.
            return apps.Select(a => _control.AppInfoList.Single(i => i.Name == a.Name)).ToArray();
        }

        internal static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            bool done;
            while (!(done = condition()) && clock.ElapsedMilliseconds < ms) Thread.Sleep(50);
            return done;
        }

        [Fact]
        public async Task StartFindsEachNewWindow()
        {
            var found = new ConcurrentBag<string>();
            // The event may be raised on other threads, hence the concurrent bag.
            _control.Execute.FoundWindowEvent += (s, i) => found.Add(i.Name);

            var xclock = App("xclock", "b");
            xclock.Path = "xclock"; // a name on PATH: the started program's own path replaces it at once
            var infos = await Start(App("xlogo", "a"), xclock);

            Assert.Equal("/usr/bin/xclock", xclock.Path);
            // Sorted because the two windows may be found in either order.
            Assert.Equal(new[] { "xclock", "xlogo" }, found.OrderBy(n => n));
            Assert.All(infos, i => Assert.True(WinApi.IsWindow((IntPtr)i.Handle)));
            // infos follows the argument order: infos[0] is xlogo and infos[1] is xclock.
            Assert.Equal("XLogo", infos[0].ClassName);
            Assert.Equal("xclock", infos[1].Title);
            Assert.Equal("/usr/bin/xclock", infos[1].PathProgramViaWindow);
            Assert.Equal(infos[1].ProcessId, infos[1].ProcessIdViaWindow);
        }

        [Fact]
        public async Task StartAgainWithTheSameListAndWaitingForFurtherWindowsKeepTheFirstFound()
        {
            var xlogo = App("xlogo", "a");
            xlogo.StartWaitForWindow = 2000;
            var found = new ConcurrentBag<IProcessWindowInfo>();
            _control.Execute.FoundWindowEvent += (s, i) => found.Add(i);
            var list = new List<IControl> { xlogo };

            Assert.True(await _control.Start(list));
            // Starting the same list again must succeed. It raises a second FoundWindowEvent but
            // leaves a single entry in AppInfoList.
            Assert.True(await _control.Start(list));

            Assert.Equal(2, found.Count);
            // Each TimeToStart must stay below the 2000 set as StartWaitForWindow.
            Assert.All(found, i => Assert.InRange(i.TimeToStart, 0, 1999));
            Assert.True(WinApi.IsWindow((IntPtr)_control.AppInfoList.Single().Handle));
        }

        [Fact]
        public async Task ActivateBringsTheGroupToTheFrontAndTheOthersBack()
        {
            var infos = await Start(App("xlogo", "a"), App("xclock", "b"));
            var steps = new List<ActivateComplete>();
            // With RunContinuationsAsynchronously, whatever awaits activated.Task does not run
            // inline on the thread that raises ActivateAction.
            var activated = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _control.ActivateAction += (s, group) => activated.TrySetResult(group);

            // The step callback may be called from other threads, so additions are locked.
            await _control.Activate("a", (group, step) => { lock (steps) steps.Add(step); });

            Assert.Equal("a", await activated.Task.WithTimeout());
            // FocusCorrection can arrive after Activate has returned, so the test polls for it.
            // Only then are the order (Foreground first) and Background checked.
            Assert.True(WaitFor(() => steps.Contains(ActivateComplete.FocusCorrection)));
            Assert.Equal(ActivateComplete.Foreground, steps[0]);
            Assert.Contains(ActivateComplete.Background, steps);
            Assert.True(WaitFor(() => WinApi.GetForegroundWindow() == (IntPtr)infos[0].Handle));
            // xclock, in the other group b, ends up minimised.
            Assert.True(WinApi.IsIconic((IntPtr)infos[1].Handle));

            // With the third argument true, activating b un-minimises xclock, and xlogo is left
            // unminimised too.
            await _control.Activate("b", null, true);
            Assert.True(WaitFor(() => !WinApi.IsIconic((IntPtr)infos[1].Handle)));
            Assert.False(WinApi.IsIconic((IntPtr)infos[0].Handle));
        }

        [Fact]
        public async Task ActivateStartsAGoneOrHungWindowAgainAndHidesOrClosesTheBackground()
        {
            var hide = App("xclock", "b");
            hide.BackgroundHide = true;
            var close = App("xeyes", "c");
            // xclock (BackgroundHide) is expected to be hidden and xeyes (ProgramBackgroundAktive
            // false) closed when group a comes to the front; see the checks further down.
            close.ProgramBackgroundAktive = false;
            var logo = App("xlogo", "a");
            var infos = await Start(logo, hide, close);
            // Kept so the test can check that activating a started a new process with a new window
            // rather than reusing the closed one.
            var oldProcess = infos[0].ProcessIdViaWindow;
            var oldHandle = infos[0].Handle;
            WindowControl.Close(infos[0].Handle);
            Assert.True(WaitFor(() => !WinApi.IsWindow((IntPtr)infos[0].Handle)));

            await _control.Activate("a");

            var xlogo = _control.AppInfoList.Single(i => i.Name == "xlogo");
            Assert.NotEqual(oldProcess, xlogo.ProcessIdViaWindow);
            Assert.NotEqual(oldHandle, xlogo.Handle);
            Assert.True(WinApi.IsWindow((IntPtr)xlogo.Handle));
            // infos[1] and infos[2] are the entries captured at start, and their handles are
            // compared here.
            Assert.True(WaitFor(() => !WinApi.IsWindowVisible((IntPtr)infos[1].Handle)));
            Assert.True(WaitFor(() => !WinApi.IsWindow((IntPtr)infos[2].Handle)));

            await _control.Activate("b", null, true);
            Assert.True(WaitFor(() => WinApi.IsWindowVisible((IntPtr)infos[1].Handle)));

            var hung = xlogo.ProcessIdViaWindow;
            // SIGSTOP freezes xlogo so that its window stops responding. Activate must then start
            // another xlogo, and SIGKILL afterwards ends the frozen process, since a stopped
            // process still takes SIGKILL.
            Process.Start("kill", "-STOP " + hung).WaitForExit();
            await _control.Activate("a");
            Assert.NotEqual(hung, _control.AppInfoList.Single(i => i.Name == "xlogo").ProcessIdViaWindow);
            Process.Start("kill", "-KILL " + hung).WaitForExit();

            // gone, but a window of its class is there: that one is taken, none started
            logo.IsWindowClassEnable = true;
            logo.ClassName = "XLogo";
            var gone = _control.AppInfoList.Single(i => i.Name == "xlogo").Handle;
            WindowControl.Close(gone);
            Assert.True(WaitFor(() => !WinApi.IsWindow((IntPtr)gone)));
            var other = Process.Start("/usr/bin/xlogo");
            // Waits until the new process's window exists, so that Activate can find it by class
            // instead of starting a program.
            Assert.True(WaitFor(() => WindowInfo.GetListAllWindowsHandle().Any(h => ProcessInfo.GetWindowProcessId(h) == other.Id)));
            await _control.Activate("a");
            Assert.Equal(other.Id, _control.AppInfoList.Single(i => i.Name == "xlogo").ProcessIdViaWindow);
        }

        [Fact]
        public async Task ActiveAppToBackgroundThenStopClosesEveryWindow()
        {
            var infos = await Start(App("xlogo", "a"), App("xclock", "a"));

            await _control.ActiveAppToBackground("a");
            // Both programs belong to group a, so both are minimised.
            Assert.All(infos, i => Assert.True(WinApi.IsIconic((IntPtr)i.Handle)));

            Assert.True(await _control.Stop());
            Assert.True(WaitFor(() => infos.All(i => !WinApi.IsWindow((IntPtr)i.Handle))));
        }

        [Fact]
        public async Task MonitoringReportsAMinimiseAndTheFrontWindow()
        {
            var errors = new ConcurrentBag<string>();
            Logger.ErrorLog += (s, m) => errors.Add(m);
            var late = new ControlMonitoring(); // started before it has a list: it waits for one
            late.Start();
            // Gives the listless monitor time to fail; no error may be logged meanwhile.
            Thread.Sleep(300);
            Assert.Empty(errors);

            var infos = await Start(App("xlogo", "a"), App("xclock", "b"));
            var lateLists = new BlockingCollection<List<IProcessWindowInfo>>();
            late.AppInfoListChanged += (s, e) => lateLists.Add(e.AppInfoList);
            late.Start(_control.AppInfoList);
            // Once started with a list, the monitor must report within 5 s.
            Assert.True(lateLists.TryTake(out _, 5000));
            late.Stop();
            // names may repeat: here one entry twice
            var window = new ControlWindowMonitoring(_control.AppInfoList.Concat(new[] { infos[0] }).ToList());
            var lists = new BlockingCollection<List<IProcessWindowInfo>>();
            var only = new BlockingCollection<List<IProcessWindowInfo>>();
            _control.Monitoring.AppInfoListChanged += (s, e) => lists.Add(e.AppInfoList);
            window.AppInfoListOnlyChanged += (s, e) => only.Add(e.AppInfoList);
            _control.StartMonitoring();
            window.Start();
            try
            {
                // Takes the first report before anything on the desktop changes.
                Assert.True(lists.TryTake(out _, 5000));
                WinApi.ShowWindow((IntPtr)infos[0].Handle, (int)ShowFlag.Minimized);
                // Each try takes one report and drops it unless it shows xlogo minimised, so stale
                // reports are skipped until a matching one arrives.
                Assert.True(WaitFor(() => lists.TryTake(out var l, 100) && l.Any(i => i.Name == "xlogo" && i.ShowState == ShowFlag.Minimized)));
                Assert.True(WaitFor(() => only.TryTake(out var l, 100) && l.Any(i => i.Name == "xlogo" && i.ShowState == ShowFlag.Minimized)));

                // Waits for the foreground to leave xlogo, so that SetForegroundWindow below makes
                // a change the monitor can report.
                Assert.True(WaitFor(() => WinApi.GetForegroundWindow() != (IntPtr)infos[0].Handle));
                WinApi.SetForegroundWindow(infos[0].Handle);
                // The report must list the front window first and mark it IsActive.
                Assert.True(WaitFor(() => lists.TryTake(out var l, 100) && l.First().Name == "xlogo" && l.First().IsActive));
            }
            finally
            {
                // Stops the extra window monitor even if an assertion fails; the Control's own
                // monitoring is stopped in Dispose.
                window.Stop();
            }
        }

        [Fact]
        public async Task WindowHookReportsMinimiseForegroundAndDestroy()
        {
            var infos = await Start(App("xlogo", "a"), App("xclock", "b"));
            var events = new BlockingCollection<WindowHookEventArgs>();
            using (var hook = new WindowHook())
            {
                hook.WindowHookEvent += (s, e) => events.Add(e);
                hook.AddHandle((IntPtr)infos[0].Handle);
                // Take has no timeout, so the test hangs here if AddHandle raises no event.
                Assert.Equal((EventConstants)0xFFFF, events.Take().EventType);

                WinApi.ShowWindow((IntPtr)infos[0].Handle, (int)ShowFlag.Minimized);
                Assert.True(WaitFor(() => events.TryTake(out var e, 100) && e.EventType == EventConstants.MinimizeStart && e.WindowProperty.ShowFlag == ShowFlag.Minimized));
                Assert.True(WaitFor(() => WinApi.GetForegroundWindow() != (IntPtr)infos[0].Handle));
                WinApi.SetForegroundWindow(infos[0].Handle);
                Assert.True(WaitFor(() => events.TryTake(out var e, 100) && e.EventType == EventConstants.Foreground && e.Handle == (IntPtr)infos[0].Handle));
                // another hook made and gone leaves this one working
                new WindowHook().Dispose();
                // Forces the dropped hook to be collected and finalized now, so any effect of its
                // cleanup on this hook shows up before the Destroy check.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                WindowControl.Close(infos[0].Handle);
                // The hook must report the destroyed window as no longer existing.
                Assert.True(WaitFor(() => events.TryTake(out var e, 100) && e.EventType == EventConstants.Destroy && !e.WindowProperty.WindowExist));
            }
        }

        private sealed class UiContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            /// <summary>
            /// Callbacks are queued instead of run, so the owning thread has to take them from
            /// Queue and run them itself. Send is not overridden and keeps the base behaviour,
            /// which calls the delegate at once.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => Queue.Add(() => d(state));
        }

        [Fact]
        public void SerialStartOnAThreadWithItsOwnContextEnds()
        {
            _control.Execute.LoadAppsSerial = true;
            var done = false;
            var ui = new Thread(() =>
            {
                var context = new UiContext();
                SynchronizationContext.SetSynchronizationContext(context);
                // Awaits inside Execute capture this context, so their continuations arrive in the
                // queue. Without the loop that runs them, start would never complete.
                var start = _control.Execute.Execute(new List<IControl> { App("xlogo", "a"), App("xclock", "b") });
                while (!start.IsCompleted)
                    if (context.Queue.TryTake(out var work, 50)) work();
                // Read only after IsCompleted is true, so Result does not block.
                done = start.Result;
            }) { IsBackground = true };
            ui.Start();
            // Fails if the thread has not finished within 30 s or the serial start returned false.
            Assert.True(ui.Join(30000) && done);
        }

        [Fact]
        public async Task ProcessInfoFollowsWindowToProcessToPath()
        {
            var info = (await Start(App("xlogo", "a")))[0];

            Assert.Equal(info.ProcessId, ProcessInfo.GetWindowProcessId((IntPtr)info.Handle));
            Assert.Contains(info.ProcessId, ProcessInfo.GetProcessIdFromProgramPath("/usr/bin/xlogo"));
            Assert.Equal("/usr/bin/xlogo", ProcessInfo.GetExecutablePathViaApi(info.ProcessId));
            Assert.Equal(Process.GetCurrentProcess().Id, ProcessInfo.GetParentProcessId(info.ProcessId));
            // A process id that does not exist gives an empty string rather than an exception.
            Assert.Equal(string.Empty, ProcessInfo.GetExecutablePathViaApi(int.MaxValue));

            var shell = Execute.ShellExecute("/usr/bin/xeyes", "");
            var app = Execute.AppExecute("/bin/sh", "-c true");
            Assert.True(app.WaitForExit(5000));
            // AppExecute runs the program with the given arguments; sh -c true must exit with 0
            // within 5 s.
            Assert.Equal(0, app.ExitCode);
            Assert.Equal("/usr/bin/xeyes", ProcessInfo.GetExecutablePathViaApi(shell.Id));
            shell.Kill();
            // ShellExecute reports a missing program as FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Execute.ShellExecute("/no/such/program", ""));
        }

        [Fact]
        public async Task StartRejectsWindowsOfAnotherFilterTitleOrClass()
        {
            // Set low because two of the three apps below are expected to end with no window
            // (Handle 0).
            _control.Execute.TimeOut = 1500;
            var filter = App("xlogo", "a");
            filter.Filter = "^nomatch$";
            var wrongClass = App("xlogo", "a");
            // All three run xlogo in group a, so each gets its own name for Start's lookup.
            wrongClass.Name = "class";
            wrongClass.IsWindowClassEnable = true;
            wrongClass.ClassName = "XClock";
            var title = App("xlogo", "a");
            title.Name = "title";
            title.IsWindowTitleEnable = true;
            title.Title = "xlo*";
            // Three controls on the same program path count as duplicates; the final test shows
            // that two different programs in one group do not.
            Assert.True(ControlHelper.ExistDuplicate(new IControl[] { filter, wrongClass, title }));

            var infos = await Start(filter, wrongClass, title);

            Assert.Equal(0, infos[0].Handle);
            Assert.Equal(0, infos[1].Handle);
            Assert.Equal("XLogo", infos[2].ClassName);
            // The handle found by class and title matching must be the same window Start found for
            // the title app.
            Assert.Equal((IntPtr)infos[2].Handle, ControlHelper.FoundHandleInListVia_ClassName_Title(title));
        }

        [Fact]
        public void LoggerRaisesItsEventsAndRotatesItsFile()
        {
            var messages = new ConcurrentBag<string>();
            Logger.Log += (s, m) => messages.Add(m);
            Logger.ErrorLog += (s, m) => messages.Add("error " + m);
            Logger.Write("written");
            Logger.WriteError("failed");
            Assert.Contains("written", messages);
            Assert.Contains("error failed", messages);

            // A fresh, empty folder under the temp path, so no earlier log files affect the
            // counts.
            Logger.LogFileDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var files = Directory.GetFiles(Logger.LogFileDirectory);
            Logger.WriteToFile(new string('x', 700 * 1024));
            Logger.WriteToFile("second");
            // After about 700 KiB plus a short line, exactly one -LogFile.txt exists.
            Assert.Single(Directory.GetFiles(Logger.LogFileDirectory), f => f.EndsWith("-LogFile.txt"));
            Logger.WriteToFile(new string('y', 700 * 1024));
            var names = Directory.GetFiles(Logger.LogFileDirectory).Select(Path.GetFileName).ToArray();
            // After about 1400 KiB in total, the folder holds exactly one file, named
            // -LogFile-Backup.txt: the log has moved to the backup name, and no new -LogFile.txt
            // exists yet.
            Assert.Single(names);
            Assert.EndsWith("-LogFile-Backup.txt", names[0]);
        }

        [Fact]
        public void WildcardTitlesDuplicatesAndPathsFollowTheirRules()
        {
            var window = new ProcessWindowInfo { Title = "Editor", ClassName = "Notepad" };
            var control = new ProcessWindowControl { IsWindowTitleEnable = true, Title = "Edi*" };
            Assert.True(ControlHelper.Exist_ClassName_Title(control, window));
            control.Title = "E*";
            // "Edi*" matches the title "Editor" but "E*" does not.
            Assert.False(ControlHelper.Exist_ClassName_Title(control, window));
            control.Title = "Editor";
            control.IsWindowClassEnable = true;
            control.ClassName = "Other";
            // A matching title is not enough once class matching is enabled and the class differs.
            Assert.False(ControlHelper.Exist_ClassName_Title(control, window));
            // A control with neither title nor class matching enabled accepts any window.
            Assert.True(ControlHelper.Exist_ClassName_Title(new ProcessWindowControl(), window));

            Assert.False(ControlHelper.ExistDuplicate(new IControl[] { App("xlogo", "a"), App("xclock", "a") }));
            // Title and class name are joined in that order: "Editor" and "Other" give
            // "EditorOther".
            Assert.Equal("EditorOther", ControlHelper.GetFilterViaTitleAndClassName(control));
            // A SysWOW64 path is mapped to the System32 one, and a Unix path is returned
            // unchanged.
            Assert.Equal(@"C:\Windows\System32\cmd.exe", ControlHelper.PathCorrection(@"C:\Windows\SysWOW64\cmd.exe"));
            Assert.Equal("/usr/bin/xlogo", ControlHelper.PathCorrection("/usr/bin/xlogo"));
        }
    }
}
