/*
 * Starts a program as a new process in one of two ways: ShellExecute goes through the shell after
 * checking that the file exists, and AppExecute starts it directly with no console window. Both
 * use the program's own folder when the working directory is empty or missing. Both map ShowFlag
 * Maximized or Minimized onto the window style and use Normal for any other flag.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace hc_appControl.Control_WindowAndProgram {
    public class Execute {
        public static Process ShellExecute(string path, string arguments, string workingDir = null, ShowFlag showFlag = ShowFlag.Unchanged) {
            if (!File.Exists(path)) {
                throw new FileNotFoundException();
            }

            // For example, path "C:\Tools\app.exe" with workingDir "" or a missing folder gives
            // "C:\Tools".
            if (string.IsNullOrEmpty(workingDir) || !Directory.Exists(workingDir)) {
                workingDir = Path.GetDirectoryName(path);
            }

            // GetDirectoryName returns null for a root path such as "C:\", which raises
            // ArgumentNullException here before any process starts.
            var startInfo = new ProcessStartInfo(path, arguments) {
                UseShellExecute  = true,
                WorkingDirectory = workingDir ?? throw new ArgumentNullException(nameof(workingDir)),
                WindowStyle      = ProcessWindowStyle.Normal
            };

            if (showFlag == ShowFlag.Maximized) {
                startInfo.WindowStyle = ProcessWindowStyle.Maximized;
            }

            if (showFlag == ShowFlag.Minimized) {
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            }

            // With shell execute, Process.Start can return null when no new process is started, so
            // callers must allow for a null result.
            return Process.Start(startInfo);
        }

        public static Process AppExecute(string path, string arguments, string workingDir = null, ShowFlag showFlag = ShowFlag.Unchanged) {
            // There is no existence check here, so a missing program only shows up as an exception
            // from Process.Start.
            if (string.IsNullOrEmpty(workingDir) || !Directory.Exists(workingDir)) {
                workingDir = Path.GetDirectoryName(path);
            }

            var startInfo = new ProcessStartInfo(path, arguments) {
                UseShellExecute  = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDir ?? throw new ArgumentNullException(nameof(workingDir)),
                WindowStyle      = ProcessWindowStyle.Normal
            };

            if (showFlag == ShowFlag.Maximized) {
                startInfo.WindowStyle = ProcessWindowStyle.Maximized;
            }

            if (showFlag == ShowFlag.Minimized) {
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            }

            return Process.Start(startInfo);
        }
    }
}
