using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;
using hc_appControl.Model;

namespace hc_appControl.example
{
    /// <summary>
    /// Starts the programs given as group:path (as arguments, or one a line in the file given),
    /// activates each group in turn, prints the list and the monitoring and hook events, then stops.
    /// </summary>
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            var entries = args.Length == 1 && File.Exists(args[0]) ? File.ReadAllLines(args[0]) : args;
            var controls = entries.Where(e => e.Contains(':')).Select((entry, i) => (IControl)new ProcessWindowControl
            {
                Name = Path.GetFileName(entry.Substring(entry.IndexOf(':') + 1)) + i,
                GroupName = entry.Substring(0, entry.IndexOf(':')),
                Path = entry.Substring(entry.IndexOf(':') + 1),
                AppFoundStrategy = AppFoundStrategy.Handle,
                WindowForegroundState = ShowFlag.Unchanged
            }).ToList();
            if (controls.Count == 0)
            {
                Console.WriteLine("nothing started: give programs as group:path");
                return;
            }

            var control = new Control();
            Logger.ErrorLog += (s, e) => Console.WriteLine("error: " + e);
            control.Execute.FoundWindowEvent += (s, i) => Console.WriteLine(
                $"found {i.Name}: handle {i.Handle} \"{i.Title}\" {i.ClassName} pid {i.ProcessIdViaWindow} {i.PathProgramViaWindow}");
            control.Monitoring.AppInfoListChanged += (s, e) => Console.WriteLine("changed: " + Describe(e.AppInfoList));
            control.ActivateAction += (s, group) => Console.WriteLine("activated " + group);

            Console.WriteLine("start: " + await control.Start(controls));
            Console.WriteLine("list: " + Describe(control.AppInfoList));
            control.StartMonitoring();
            using (var hook = new WindowHook())
            {
                hook.AddHandleList(control.AppInfoList.Select(i => (IntPtr)i.Handle));
                hook.WindowHookEvent += (s, e) => Console.WriteLine($"hook {e.EventType} {e.Handle}");
                foreach (var group in controls.Select(c => c.GroupName).Distinct())
                {
                    await control.Activate(group, (name, state) => Console.WriteLine($"activate {name}: {state}"));
                    Thread.Sleep(2000);
                }

                await control.ActiveAppToBackground("");
                Thread.Sleep(1000);
                Console.WriteLine("list: " + Describe(control.AppInfoList));
                control.StopMonitoring();
                Console.WriteLine("stop: " + await control.Stop());
                Thread.Sleep(1000);
            }
        }

        private static string Describe(System.Collections.Generic.IEnumerable<IProcessWindowInfo> list) =>
            string.Join(", ", list.Select(i =>
                $"{i.Name}[{i.GroupName}] {i.Handle} z{i.ZOrder} {i.ShowState}{(i.IsActive ? " active" : "")}{(i.IsHide ? " hidden" : "")}"));
    }
}
