using System;
using System.Threading;
using hc_appCtrl2.IO;

namespace hc_appCtrl2;

/// <summary>
/// Connects the process and window requests to the pipe named by the first argument (else
/// BRARENEX_PIPE, else "brarenex") and answers them until the program is ended.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        if (args.Length > 0) brarenex.pipe.Client.DefaultPipeName = args[0];
        var processCtrl = new AppProcessCtrl();
        var windowCtrl = new AppWindowCtrl();
        var pipes = new[]
        {
            new PipeCom("AppProcessCtrl", processCtrl.CommandFunc),
            new PipeCom("AppWindowCtrl", windowCtrl.CommandFunc),
            new PipeCom("AppWindowMonitor", null) { CommandAction = windowCtrl.CommandAction }
        };
        foreach (var pipe in pipes) pipe.Start();
        Logger.Write($"hc_appCtrl2 on pipe {brarenex.pipe.Client.DefaultPipeName}: {string.Join(", ", Array.ConvertAll(pipes, p => p.Name))}");

        var ended = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            ended.Set();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ended.Set();
        ended.WaitOne();
        foreach (var pipe in pipes) pipe.Stop();
    }
}
