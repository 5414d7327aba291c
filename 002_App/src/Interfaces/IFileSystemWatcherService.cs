/*
 * Four streams of path strings: one each for created, deleted, renamed and changed entries.
 */
using System;

namespace App.Interfaces
{
    public interface IFileSystemWatcherService
    {
        IObservable<string> Created { get; }

        IObservable<string> Deleted { get; }

        IObservable<string> Renamed { get; }

        IObservable<string> Changed { get; }
    }
}
