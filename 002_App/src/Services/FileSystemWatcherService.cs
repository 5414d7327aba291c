/*
 * Turns file-system events under one folder into Rx streams of full paths. The constructor creates
 * four subjects. If the folder exists, it feeds each matching watcher event into its subject and
 * then starts the watcher. Consumers subscribe through read-only views. Changed merges all four
 * subjects, so it reports any kind of event. The subjects are hot, so events raised before a
 * subscriber attaches are not replayed. If the path is blank or missing, the subjects are still
 * created but nothing ever emits. Dispose stops the watcher before completing nothing and
 * disposing the subjects.
 */
using App.Interfaces;
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace App.Services
{
    public abstract class FileSystemWatcherService : IFileSystemWatcherService, IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly Subject<string> _created;
        private readonly Subject<string> _deleted;
        private readonly Subject<string> _changed;
        private readonly Subject<string> _renamed;

        public IObservable<string> Created { get => _created.AsObservable(); }

        public IObservable<string> Deleted { get => _deleted.AsObservable(); }

        public IObservable<string> Renamed { get => _renamed.AsObservable(); }

        /// <summary>
        /// Each read of this property builds a new merged sequence. Every subscriber to it is
        /// attached to all four subjects, so a rename shows up here as well as in Renamed.
        /// </summary>
        public IObservable<string> Changed { get => _changed.AsObservable().Merge(_created).Merge(_deleted).Merge(_renamed); }

        /// <summary>
        /// A null, blank or nonexistent path leaves _watcher null. That is why Dispose uses the
        /// null-conditional call.
        /// </summary>
        public FileSystemWatcherService(string path)
        {
            _created = new Subject<string>();
            _deleted = new Subject<string>();
            _changed = new Subject<string>();
            _renamed = new Subject<string>();

            // The existence check happens only once, at construction. A folder created later is
            // not watched by this instance.
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                _watcher = new FileSystemWatcher(path);
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
                // For renames, the path pushed is RenamedEventArgs.FullPath, which is the new
                // name, not the old one.
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Created += h, h => _watcher.Created -= h).Select(e => e.EventArgs.FullPath).Subscribe(_created);
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Deleted += h, h => _watcher.Deleted -= h).Select(e => e.EventArgs.FullPath).Subscribe(_deleted);
                Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(h => _watcher.Changed += h, h => _watcher.Changed -= h).Select(e => e.EventArgs.FullPath).Subscribe(_changed);
                Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(h => _watcher.Renamed += h, h => _watcher.Renamed -= h).Select(e => e.EventArgs.FullPath).Subscribe(_renamed);

                // Raising events is switched on only after all four handlers are attached, so no
                // early event arrives before its subject is wired.
                _watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// The watcher is disposed first so that no late event pushes into a subject that has
        /// already been disposed.
        /// </summary>
        public void Dispose()
        {
            _watcher?.Dispose();

            _created?.Dispose();
            _deleted?.Dispose();
            _changed?.Dispose();
            _renamed?.Dispose();
        }
    }
}
