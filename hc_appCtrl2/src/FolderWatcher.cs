using System;
using System.IO;

namespace hc_appControl.ControlMonitoring
{
    /// <summary>The name of a file created in a watched folder.</summary>
    public class ControlEventArgs : EventArgs
    {
        public ControlEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>Watches a folder and its subfolders for created files.</summary>
    public class FolderWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        public FolderWatcher(string folder)
        {
            _watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
        }

        public void SubscribeCreated(EventHandler<ControlEventArgs> handler)
        {
            _watcher.Created += (_, e) => handler(this, new ControlEventArgs(e.Name));
            _watcher.EnableRaisingEvents = true;
        }

        public void StopMonitoring() => _watcher.EnableRaisingEvents = false;

        public void Dispose() => _watcher.Dispose();
    }
}
