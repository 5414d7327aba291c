/*
 * Checks the watcher over the Windows services folder. With the folder present, creating and
 * deleting a file each raise an event carrying the full path. With the folder absent when the
 * watcher is built, later files raise nothing. Events arrive on another thread, so the first test
 * waits on blocking collections with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using App.Services;
using App.Services.WindowsService;
using Xunit;

namespace App.Tests
{
    public class FileSystemWatcherServiceTests
    {
        private readonly WindowsServicePathService _pathService = new WindowsServicePathService(Fakes.Paths);

        [Fact]
        public void ACreatedAndADeletedFileAreSeen()
        {
            // The folder must exist before the watcher is built, or nothing is watched, as the
            // second test shows.
            Directory.CreateDirectory(_pathService.WindowsServicesPath);
            var file = Path.Combine(_pathService.WindowsServicesPath, Guid.NewGuid().ToString());
            var created = new BlockingCollection<string>();
            var deleted = new BlockingCollection<string>();
            using var watcher = new WindowsServicesFolderWatcherService(_pathService);
            using var createdSubscription = watcher.Created.Subscribe(created.Add);
            using var deletedSubscription = watcher.Deleted.Subscribe(deleted.Add);

            File.WriteAllText(file, "");
            // TryTake waits up to 10 seconds for the event thread and returns false on timeout, so
            // the test fails instead of hanging.
            Assert.True(created.TryTake(out var createdPath, 10000));
            File.Delete(file);
            Assert.True(deleted.TryTake(out var deletedPath, 10000));

            Assert.Equal(file, createdPath);
            Assert.Equal(file, deletedPath);
        }

        [Fact]
        public void AMissingFolderGivesNoWatcherAndNoError()
        {
            if (Directory.Exists(_pathService.WindowsServicesPath)) Directory.Delete(_pathService.WindowsServicesPath, true);
            var seen = 0;
            using var watcher = new WindowsServicesFolderWatcherService(_pathService);
            using var subscription = watcher.Changed.Subscribe(_ => seen++);

            // Creating the folder after construction does not start watching; the 1.5 second sleep
            // gives any event time to arrive before the count is checked.
            Directory.CreateDirectory(_pathService.WindowsServicesPath);
            File.WriteAllText(Path.Combine(_pathService.WindowsServicesPath, "late"), "");
            Thread.Sleep(1500);

            Assert.Equal(0, seen);
        }
    }
}
