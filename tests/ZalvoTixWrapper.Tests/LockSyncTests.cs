/*
 * Checks locking, syncing and command execution on the Docs drive through
 * DesktopConnectorApiWrapper, using item ids taken from DocsDrive.GetFileItemByPath. Locks held by
 * someone else are seeded by writing state.json in the home, a map from drive name to relative
 * path to LockOwner, while locks taken in the test are expected to carry Environment.UserName.
 * Sync checks set which side is newer with HomeFolder.Touch, which moves a file's last write time
 * by minutes, then read file contents and LocalState to see which copy won.
 */
using Autodesk.DesktopConnector.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalvoTix.Tests
{
    /// <summary>
    /// Jobs 12 to 14: locks, sync and commands
    /// </summary>
    public class LockSyncTests
    {
        [Fact]
        public void LocksAndUnlocksFiles()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var drive = new DocsDrive();
                // Only paths here; both files exist only in the cloud until synced.
                var mine = home.Local("mine.dwg");
                var theirs = home.Local("theirs.dwg");
                home.Cloud("mine.dwg", "m");
                home.Cloud("theirs.dwg", "t");
                // Marks theirs.dwg in the Docs drive as locked by another user.
                File.WriteAllText(Path.Combine(home.Root, "state.json"), "{\"Docs\":{\"theirs.dwg\":{\"LockOwner\":\"someone else\"}}}");
                var mineId = drive.GetFileItemByPath(mine).Id;
                Assert.Equal(FileLockState.NotLocked, drive.GetFileLockStatus(mine).LockState);
                Assert.True(wrapper.LockFile(mineId));
                // Locking a file already locked by the current user succeeds again.
                Assert.True(wrapper.LockFile(mineId));
                var status = drive.GetFileLockStatus(mine);
                Assert.Equal(FileLockState.LockedByMe, status.LockState);
                Assert.Equal(Environment.UserName, status.LockOwner);
                // After unlocking, the result reports NotLocked and the status follows.
                Assert.Equal(LockResult.NotLocked, wrapper.UnlockFile(mineId).Result);
                Assert.Equal(FileLockState.NotLocked, drive.GetFileLockStatus(mine).LockState);

                var theirsId = drive.GetFileItemByPath(theirs).Id;
                // A lock held by another user cannot be taken, and unlocking reports LockedByOther
                // while leaving that lock in place.
                Assert.False(wrapper.LockFile(theirsId));
                Assert.Equal(LockResult.LockedByOther, wrapper.UnlockFile(theirsId).Result);
                status = drive.GetFileLockStatus(theirs);
                Assert.Equal(FileLockState.LockedByOther, status.LockState);
                Assert.Equal("someone else", status.LockOwner);

                // A file that exists only locally has never been synced, so locking is expected to
                // be unsupported and unavailable.
                status = drive.GetFileLockStatus(home.Local("new.dwg", "n"));
                Assert.Equal(FileLockState.LockingNotSupported, status.LockState);
                Assert.Equal(FeatureAvailability.NotAvailable, status.CanLock);
            }
        }

        [Fact]
        public void SyncsFilesNowOrOnTheirNextOpen()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var drive = new DocsDrive();
                home.Cloud("cloud.dwg", "c");
                home.Cloud("Hub/inner.dwg", "i");
                home.Local("new.dwg", "n");
                // AddFile puts v1 on both sides; then local gets v2 one minute ahead and cloud
                // gets v3 two minutes ahead, so both changed after the sync and the file is in
                // conflict.
                var source = Path.Combine(home.Root, "conflict.dwg");
                File.WriteAllText(source, "v1");
                drive.AddFile(home.Local(string.Empty), new List<string> { source });
                HomeFolder.Touch(home.Local("conflict.dwg", "v2"), 1);
                HomeFolder.Touch(home.Cloud("conflict.dwg", "v3"), 2);
                // Ids in order cloud.dwg, new.dwg, conflict.dwg and Hub; later lines index into
                // this list.
                var ids = new[] { "cloud.dwg", "new.dwg", "conflict.dwg", "Hub" }.Select(p => drive.GetFileItemByPath(home.Local(p)).Id).ToList();
                // The conflict makes SyncFiles return false, yet the other items still sync:
                // cloud.dwg downloads, new.dwg uploads and Hub's cloud-only child arrives locally,
                // while the conflict is left as is.
                Assert.False(wrapper.SyncFiles(ids));
                Assert.Equal("c", File.ReadAllText(home.Local("cloud.dwg")));
                Assert.Equal("n", File.ReadAllText(home.Cloud("new.dwg")));
                Assert.Equal("i", File.ReadAllText(home.Local("Hub/inner.dwg")));
                Assert.Equal(LocalState.eConflict, drive.GetLocalState(home.Local("conflict.dwg")));

                // The cloud copy becomes five minutes newer, so the local copy turns stale.
                HomeFolder.Touch(home.Cloud("cloud.dwg", "c2"), 5);
                // Marking a known path succeeds, an unknown one fails, and the file stays stale
                // until it is opened.
                Assert.True(wrapper.SyncOnNextOpen(new[] { home.Local("cloud.dwg") }));
                Assert.False(wrapper.SyncOnNextOpen(new[] { home.Local("missing.dwg") }));
                Assert.Equal(LocalState.eStale, drive.GetLocalState(home.Local("cloud.dwg")));
                // Running Open on the stale item downloads the newer cloud content.
                Assert.True(wrapper.ExecuteCommand(new CommandContext(new[] { ids[0] }), CommandId.Open));
                Assert.Equal("c2", File.ReadAllText(home.Local("cloud.dwg")));

                // A local edit five minutes ahead; queuing with true uploads it, leaves the file
                // cached and locks it for the current user, and false releases the lock.
                HomeFolder.Touch(home.Local("new.dwg", "n2"), 5);
                wrapper.QueueSyncAndSetLockStatus(ids[1], true);
                Assert.Equal("n2", File.ReadAllText(home.Cloud("new.dwg")));
                Assert.Equal(LocalState.eCached, drive.GetLocalState(home.Local("new.dwg")));
                Assert.Equal(FileLockState.LockedByMe, drive.GetFileLockStatus(home.Local("new.dwg")).LockState);
                wrapper.QueueSyncAndSetLockStatus(ids[1], false);
                Assert.Equal(FileLockState.NotLocked, drive.GetFileLockStatus(home.Local("new.dwg")).LockState);
            }
        }

        [Fact]
        public void ExecutesEachCommandOnTheItemsOfAContext()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var drive = new DocsDrive();
                home.Cloud("a.dwg", "a");
                home.Local("b.dwg", "b");
                Directory.CreateDirectory(home.Cloud("Hub"));
                // Turns workspace-relative paths into item ids and runs one command on a context
                // holding all of them.
                bool Execute(CommandId command, params string[] paths)
                {
                    var context = new CommandContext(paths.Select(p => drive.GetFileItemByPath(home.Local(p)).Id));
                    return wrapper.ExecuteCommand(context, command);
                }

                // Download caches the cloud-only file, ClearCache drops the local copy again, and
                // Open brings it back with the cloud content.
                Assert.True(Execute(CommandId.Download, "a.dwg"));
                Assert.Equal(LocalState.eCached, drive.GetLocalState(home.Local("a.dwg")));
                Assert.True(Execute(CommandId.ClearCache, "a.dwg"));
                Assert.Equal(LocalState.eNotCached, drive.GetLocalState(home.Local("a.dwg")));
                Assert.True(Execute(CommandId.Open, "a.dwg"));
                Assert.Equal("a", File.ReadAllText(home.Local("a.dwg")));
                // Synchronize on a local-only file uploads it.
                Assert.True(Execute(CommandId.Synchronize, "b.dwg"));
                Assert.Equal("b", File.ReadAllText(home.Cloud("b.dwg")));
                // Running NewFolder twice on Hub gives "New folder" and then "New folder (2)";
                // each check looks at one side, the cloud for the first and the workspace for the
                // second.
                Assert.True(Execute(CommandId.NewFolder, "Hub"));
                Assert.True(Execute(CommandId.NewFolder, "Hub"));
                Assert.True(Directory.Exists(home.Cloud("Hub/New folder")));
                Assert.True(Directory.Exists(home.Local("Hub/New folder (2)")));
                // One Delete command on a context of two items removes both files.
                Assert.True(Execute(CommandId.Delete, "a.dwg", "b.dwg"));
                Assert.False(File.Exists(home.Local("a.dwg")) || File.Exists(home.Cloud("b.dwg")));
            }
        }
    }
}
