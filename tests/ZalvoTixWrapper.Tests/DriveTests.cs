/*
 * Exercises drive lookup, item lookup, folder, file and error handling against a throwaway Desktop
 * Connector home built by HomeFolder. HomeFolder writes drives.json with a Docs drive and a
 * Personal drive, creates a workspace for each and a cloud folder for Docs, and points
 * DESKTOP_CONNECTOR_HOME at it. Each test creates the home before any drive or wrapper, builds
 * files with HomeFolder.Local and Cloud, then checks both returned values and the files on disk.
 * Tests run one at a time because they all share that environment variable, and the last one
 * clears it and deletes drives.json mid-way to check error codes and log lines.
 */
using Autodesk.Civil.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalvoTix.Tests
{
    /// <summary>
    /// Jobs 1 to 7 and 15: drives, items, folders, files and errors
    /// </summary>
    public class DriveTests
    {
        [Fact]
        public void FindsDrivesByNameAndLocalPath()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                // The lowercase name finds the drive whose Name is "Docs", so the expected lookup
                // ignores case.
                var docs = DesktopConnectorDrive.GetDriveByName("docs");
                Assert.IsType<DocsDrive>(docs);
                Assert.Equal(Path.Combine(home.Root, "Docs"), docs.WorkspaceRoot);
                // The file is never written, so lookup by local path is expected to work from the
                // path alone.
                var personal = DesktopConnectorDrive.GetDriveByLocalPath(Path.Combine(home.Root, "Personal", "a.dwg"));
                Assert.IsNotType<DocsDrive>(personal);
                Assert.Equal("Personal", personal.Name);
                // A parameterless DocsDrive is expected to bind to the drive entry typed BIMDocs,
                // here "Docs".
                Assert.Equal("Docs", new DocsDrive().Drive.Name);
                // Two entries were written to drives.json, so two drives are expected.
                Assert.Equal(2, wrapper.GetDrives().Count());
                // DriveType.Drive picks the entry typed Autodesk.DataSourceType.Drive, which is
                // Personal.
                Assert.Equal("Personal", wrapper.GetDrive(DriveType.Drive).Name);
                // A path outside every workspace gives null rather than throwing.
                Assert.Null(DesktopConnectorDrive.GetDriveByLocalPath(Path.Combine(Path.GetTempPath(), "elsewhere.dwg")));
            }
        }

        [Fact]
        public void TellsAvailabilityVersionAndWhatAWorkspaceHolds()
        {
            using (var home = new HomeFolder())
            {
                var drive = new DocsDrive();
                // Success needs both the home variable and drives.json, which HomeFolder provides.
                Assert.Equal(ReturnCode.Success, drive.GetAvailability());
                Assert.Equal("16.0.0.0", drive.GetVersion());
                // home.Local without content only builds the path, so membership is decided by
                // where the path lies and not by whether the file exists.
                Assert.True(DesktopConnectorDrive.IsFileInDrives(home.Local("a.dwg")));
                Assert.True(drive.Contains(home.Local("a.dwg")));
                Assert.False(DesktopConnectorDrive.IsFileInDrives(Path.Combine(Path.GetTempPath(), "elsewhere.dwg")));
                // Contains is per drive, so a path in the Personal workspace is outside the Docs
                // drive even though IsFileInDrives would accept it.
                Assert.False(drive.Contains(Path.Combine(home.Root, "Personal", "a.dwg")));
            }
        }

        [Fact]
        public void LooksItemsUpAndListsFolders()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var drive = new DocsDrive();
                // One file only on the local side, one only in the cloud, and a folder only in the
                // cloud.
                home.Local("Hub/local.dwg", "l");
                home.Cloud("Hub/cloud.dwg", "c");
                Directory.CreateDirectory(home.Cloud("Hub/Project"));
                var local = drive.GetFileItemByPath(home.Local("Hub/local.dwg"));
                Assert.False(local.IsOnServer || local.IsFolder);
                // A cloud-only file is still found through its local path and reports IsOnServer.
                Assert.True(drive.GetFileItemByPath(home.Local("Hub/cloud.dwg")).IsOnServer);
                // A path present on neither side gives null.
                Assert.Null(drive.GetFileItemByPath(home.Local("Hub/missing.dwg")));
                // Results pair each path with whether it was found, in input order, so the second
                // path yields false.
                var found = drive.GetFileItemsByPaths(new List<string> { home.Local("Hub/local.dwg"), home.Local("missing.dwg") });
                Assert.Equal(new[] { true, false }, found.Select(f => f.Value));
                var hub = drive.GetFileItemByPath(home.Local("Hub"));
                // Listing merges local and cloud entries into three names; the test sorts them
                // because their order is not part of the expectation.
                Assert.Equal(new[] { "cloud.dwg", "local.dwg", "Project" }, drive.GetFolderContent(home.Local("Hub")).Select(i => i.Name).OrderBy(n => n));
                Assert.Equal(3, drive.GetFolderContent(hub).Count);
                // Only the cloud-only Project folder is a child folder, the two files are left
                // out.
                Assert.Equal("Project", Assert.Single(wrapper.GetChildFolders(hub.Id)).Name);
            }
        }

        [Fact]
        public void CreatesFoldersWithTheMissingOnesAbove()
        {
            using (var home = new HomeFolder())
            {
                var drive = new DocsDrive();
                // Hub and Project do not exist yet, so they are expected to be created on the way
                // down, in both the workspace and the cloud.
                Assert.True(drive.CreateFolder(home.Local("Hub/Project/Plans")));
                Assert.True(Directory.Exists(home.Local("Hub/Project/Plans")));
                Assert.True(Directory.Exists(home.Cloud("Hub/Project/Plans")));
                // The path lies in the Personal drive, not Docs, so creation is refused.
                Assert.False(drive.CreateFolder(Path.Combine(home.Root, "Personal", "Other")));
            }
        }

        [Fact]
        public void DeletesFilesAndFolders()
        {
            using (var home = new HomeFolder())
            {
                var drive = new DocsDrive();
                home.Local("Hub/a.dwg", "a");
                home.Cloud("Hub/a.dwg", "a");
                // Deleting through the local path removes both the workspace and the cloud copy.
                Assert.Equal(ReturnCode.Success, drive.DeleteFile(home.Local("Hub/a.dwg")));
                Assert.False(File.Exists(home.Local("Hub/a.dwg")) || File.Exists(home.Cloud("Hub/a.dwg")));
                // The same call removes the Hub folder, which is empty after the file above is
                // gone.
                Assert.Equal(ReturnCode.Success, drive.DeleteFile(home.Local("Hub")));
                Assert.False(Directory.Exists(home.Cloud("Hub")));
                // Nothing is left to delete, so the second call gives None instead of Success.
                Assert.Equal(ReturnCode.None, drive.DeleteFile(home.Local("Hub")));
            }
        }

        [Fact]
        public void AddsLocalFilesToAFolder()
        {
            using (var home = new HomeFolder())
            {
                var drive = new DocsDrive();
                Directory.CreateDirectory(home.Cloud("Hub"));
                var source = Path.Combine(home.Root, "plan.dwg");
                File.WriteAllText(source, "plan");
                // none.dwg does not exist and is expected in neither the added list nor the
                // notAdded list.
                var (added, notAdded) = drive.AddFile(home.Local("Hub"), new List<string> { source, Path.Combine(home.Root, "none.dwg") });
                Assert.Equal(new[] { source }, added);
                Assert.Empty(notAdded);
                // The copy is expected in the workspace and in the cloud, with the source's
                // content.
                Assert.Equal("plan", File.ReadAllText(home.Local("Hub/plan.dwg")));
                Assert.Equal("plan", File.ReadAllText(home.Cloud("Hub/plan.dwg")));
            }
        }

        [Fact]
        public void TurnsFailuresIntoCodesAndLogsThem()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var drive = new DocsDrive();
                // A fresh Guid matches no drive, so the call throws with DesktopConnectorApiError.
                var unknown = Assert.Throws<DesktopConnectorException>(() => wrapper.UrnIdsToItems(Guid.NewGuid(), new[] { "dc-urn:" }));
                Assert.Equal(ReturnCode.DesktopConnectorApiError, unknown.Code);
                Directory.CreateDirectory(home.Local("Gone"));
                // The item is taken while the folder exists and then the folder is removed, so
                // listing it later must fail.
                var gone = drive.GetFileItemByPath(home.Local("Gone"));
                Directory.Delete(home.Local("Gone"));
                // Baseline line count; every later check is relative to it because the log file
                // may already hold earlier lines.
                var lines = LogLines();
                Assert.Null(drive.GetFolderContent(gone));
                // A failed listing returns null and adds exactly one log line.
                Assert.Equal(lines + 1, LogLines());

                // With no home variable the three calls below report not installed and an empty
                // version while adding only one log line between them.
                Environment.SetEnvironmentVariable("DESKTOP_CONNECTOR_HOME", null);
                Assert.Equal(ReturnCode.DesktopConnectorNotInstalledError, drive.GetAvailability());
                Assert.Equal(ReturnCode.DesktopConnectorNotInstalledError, drive.GetAvailability());
                Assert.Equal(string.Empty, drive.GetVersion());
                Assert.Equal(lines + 2, LogLines());

                // Restoring the variable; the listing below still fails because the folder stays
                // deleted.
                Environment.SetEnvironmentVariable("DESKTOP_CONNECTOR_HOME", home.Root);
                Assert.Null(drive.GetFolderContent(gone));
                // Without drives.json the connector counts as not running and no drive can be
                // found by name.
                File.Delete(Path.Combine(home.Root, "drives.json"));
                Assert.Equal(ReturnCode.DesktopConnectorNotRunningError, drive.GetAvailability());
                Assert.Equal(ReturnCode.DesktopConnectorNotRunningError, drive.GetAvailability());
                Assert.Null(DesktopConnectorDrive.GetDriveByName("Docs"));
                // The four calls since the previous count add two lines in total.
                Assert.Equal(lines + 4, LogLines());
            }
        }

        /// <summary>
        /// Counts lines in FileLogger's log file, giving 0 when the file does not exist yet.
        /// </summary>
        private static int LogLines()
        {
            return File.Exists(FileLogger.GetLogFile()) ? File.ReadAllLines(FileLogger.GetLogFile()).Length : 0;
        }
    }
}
