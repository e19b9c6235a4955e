/*
 * Raises Changed whenever one specific file may have changed. A watcher on the file's own
 * directory reports creates, changes, deletes and renames whose full path matches exactly. A
 * recursive watcher on the directory above catches renames of that directory or of the file
 * itself. Start rebuilds both watchers and Stop tears them down under the same lock, which lets
 * handlers tell whether watching is still active.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
 public class CustomTitleFileWatcher
 {
  private readonly object _syncRoot;

  private FileSystemWatcher _mainFileWatcher;
  private EventHandler _changed;
  private FileSystemWatcher _parentFileWatcher;

  private readonly string _path;
  private readonly string _fileName;
  private readonly string _directory;
  private readonly string _parentDirectory;

  public event EventHandler Changed
  {
   // Lock-free subscribe: Delegate.Combine is retried until no other thread has replaced _changed
   // between the read and the compare-exchange.
   add { EventHandler original, newValue;
    do
    {
     original = _changed;
     newValue = (EventHandler) Delegate.Combine(original, value);
    } while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _changed, newValue, original) != original);
   }
   // Unsubscribe uses the same retry loop with Delegate.Remove.
   remove {
    EventHandler original, newValue;
    do
    {
     original = _changed;
     newValue = (EventHandler)Delegate.Remove(original, value);
    } while (System.Threading.Interlocked.CompareExchange<EventHandler>(ref _changed, newValue, original) != original);
   }
  }

  public CustomTitleFileWatcher(string path)
  {
   _syncRoot = new object();
   // A no-op handler keeps _changed non-null, so TriggerChanged can invoke it without a null
   // check.
   _changed = (o, e) => { };

   _path = path;
   // For C:\a\b\title.txt this gives directory C:\a\b, parent directory C:\a and file name
   // title.txt.
   _directory = Path.GetDirectoryName(path);
   _parentDirectory = Path.GetDirectoryName(_directory);
   _fileName = Path.GetFileName(path);
  }

  public void Start()
  {
   lock (_syncRoot)
   {
    try
    {
     // Stopping first lets Start be called again to recreate the watchers without leaving the old
     // ones running.
     Stop();

     _mainFileWatcher = new FileSystemWatcher(_directory, _fileName);
     _mainFileWatcher.Created += FileWatcherOnEvent;
     _mainFileWatcher.Renamed += FileWatcherOnEvent;
     _mainFileWatcher.Changed += FileWatcherOnEvent;
     _mainFileWatcher.Deleted += FileWatcherOnEvent;
     _mainFileWatcher.IncludeSubdirectories = false;
     _mainFileWatcher.EnableRaisingEvents = true;

     // Only renames are handled here, and subdirectories are included, so a rename of the file's
     // directory or of the file is seen.
     _parentFileWatcher = new FileSystemWatcher(_parentDirectory);
     _parentFileWatcher.Renamed += FileWatcherParentOnEvent;
     _parentFileWatcher.IncludeSubdirectories = true;
     _parentFileWatcher.EnableRaisingEvents = true;
    }
    catch (Exception ex)
    {
     // Failures are logged and not rethrown.
     ApplicationLog.WriteError(ex);
    }
   }
  }

  public void Stop()
  {
   lock (_syncRoot)
   {
    if (_mainFileWatcher != null)
    {
     _mainFileWatcher.EnableRaisingEvents = false;
     _mainFileWatcher.Created -= FileWatcherOnEvent;
     _mainFileWatcher.Renamed -= FileWatcherOnEvent;
     _mainFileWatcher.Changed -= FileWatcherOnEvent;
     _mainFileWatcher.Deleted -= FileWatcherOnEvent;
     _mainFileWatcher.Dispose();
     _mainFileWatcher = null;
    }
    if (_parentFileWatcher != null)
    {
     _parentFileWatcher.EnableRaisingEvents = false;
     _parentFileWatcher.Renamed -= FileWatcherParentOnEvent;
     _parentFileWatcher.Dispose();
     _parentFileWatcher = null;
    }
   }
  }

  private void FileWatcherOnEvent(object sender, FileSystemEventArgs e)
  {
   bool changed = false;
   lock (_syncRoot)
   {
    // A null main watcher means Stop has run, so events still arriving are dropped.
    if (_mainFileWatcher != null)
    {
     // The comparison is ordinal, so paths that differ only in letter case do not match.
     if (string.Compare(e.FullPath, _path, StringComparison.Ordinal) == 0)
     {
      changed = true;
     }
    }
   }
   // Outside the lock: the listener takes its own lock, and its owner may hold that one while it stops this watcher.
   if (changed)
    TriggerChanged();
  }

  private void FileWatcherParentOnEvent(object sender, RenamedEventArgs e)
  {
   // Triggers when the watched directory was renamed from or to the tracked name and the file
   // exists under the new path, or when the file itself was renamed away.
   if ((string.Compare(e.OldFullPath, _directory, StringComparison.Ordinal) == 0) && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
       (string.Compare(e.FullPath, _directory, StringComparison.Ordinal) == 0) && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
       (string.Compare(e.OldFullPath, _path, StringComparison.Ordinal) == 0))
   {
    TriggerChanged();
   }
  }

  private void TriggerChanged()
  {
   _changed(this, EventArgs.Empty);
  }
 }
}
