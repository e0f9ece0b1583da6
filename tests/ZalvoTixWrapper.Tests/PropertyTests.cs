/*
 * Checks how DocsDrive derives LocalState from whether local and cloud copies exist and which has
 * the later write time, how Docs properties come from state.json and the cloud copy, and how paths
 * map to permanent ids, item ids and urn ids. Urn builds the urn form the wrapper's drive-and-urn
 * overloads take: "dc-urn:" followed by the Base64 of the relative path's UTF-8 bytes. All the
 * expectations depend on HomeFolder's layout, a Docs workspace beside a cloud folder under one
 * temp root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalvoTix.Tests
{
    /// <summary>
    /// Jobs 8 to 11: local state, Docs properties, permanent ids and urn ids
    /// </summary>
    public class PropertyTests
    {
        [Fact]
        public void GivesEachLocalState()
        {
            using (var home = new HomeFolder())
            {
                var drive = new DocsDrive();
                home.Cloud("cached.dwg", "same");
                Directory.CreateDirectory(home.Cloud("Hub"));
                Directory.CreateDirectory(home.Local("New folder"));
                // Local with content writes the file, without content gives only a path;
                // expectations are new for local-only, not cached for cloud-only, cached for
                // matching content, and not applicable for a path on neither side.
                var states = new Dictionary<string, LocalState>
                {
                    { home.Local("new.dwg", "n"), LocalState.eNew },
                    { home.Local("notcached.dwg"), LocalState.eNotCached },
                    { home.Local("cached.dwg", "same"), LocalState.eCached },
                    { HomeFolder.Touch(home.Local("modified.dwg", "local"), 1), LocalState.eModified },
                    { HomeFolder.Touch(home.Local("stale.dwg", "local"), -1), LocalState.eStale },
                    { home.Local("Hub"), LocalState.eCached },
                    { home.Local("New folder"), LocalState.eNew },
                    { home.Local("missing.dwg"), LocalState.eNotApplicable }
                };
                // Cloud copies written after the dictionary have write times near now, so
                // modified.dwg, touched one minute ahead, is newer locally and stale.dwg, one
                // minute back, is older.
                home.Cloud("notcached.dwg", "c");
                home.Cloud("modified.dwg", "cloud");
                home.Cloud("stale.dwg", "cloud");
                // Hub exists only in the cloud and is expected cached, while the local-only New
                // folder is expected new.
                foreach (var state in states)
                {
                    Assert.Equal(state.Value, drive.GetLocalState(state.Key));
                }

                var source = Path.Combine(home.Root, "synced.dwg");
                File.WriteAllText(source, "v1");
                // After AddFile both sides hold v1 and count as synced.
                drive.AddFile(home.Local(string.Empty), new List<string> { source });
                HomeFolder.Touch(home.Local("synced.dwg", "v2"), 1);
                Assert.Equal(LocalState.eModified, drive.GetLocalState(home.Local("synced.dwg")));
                // Once the cloud also moves ahead of the sync, local and cloud have both changed,
                // which is a conflict.
                HomeFolder.Touch(home.Cloud("synced.dwg", "v3"), 2);
                Assert.Equal(LocalState.eConflict, drive.GetLocalState(home.Local("synced.dwg")));
                // Local goes back to v1 with a time a minute in the past while the cloud keeps v3,
                // so the local copy is now stale.
                File.WriteAllText(home.Local("synced.dwg"), "v1");
                HomeFolder.Touch(home.Local("synced.dwg"), -1);
                Assert.Equal(LocalState.eStale, drive.GetLocalState(home.Local("synced.dwg")));
            }
        }

        [Fact]
        public void GivesTheDocsPropertiesOfAFile()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                Directory.CreateDirectory(home.Cloud("Hub/Project"));
                // Gives Hub a hub id and Hub/Project a project id; Path.Combine keeps the key in
                // the platform's separator.
                File.WriteAllText(Path.Combine(home.Root, "state.json"),
                    "{\"Docs\":{\"Hub\":{\"ForgeHubId\":\"b.hub\"},\"" + Path.Combine("Hub", "Project") + "\":{\"ForgeProjectId\":\"b.project\"}}}");
                var drive = new DocsDrive();
                var plan = Path.Combine(home.Root, "plan.dwg");
                var other = Path.Combine(home.Root, "other.dwg");
                File.WriteAllText(plan, "plan");
                File.WriteAllText(other, "other");
                drive.AddFile(home.Local("Hub/Project"), new List<string> { plan, other });
                var path = home.Local("Hub/Project/plan.dwg");
                // plan.dwg has no entry of its own in state.json, so it takes the hub and project
                // ids from the folders above it.
                Assert.Equal("b.hub", drive.GetHubId(path));
                Assert.Equal("b.project", drive.GetProjectId(path));
                Assert.StartsWith("urn:", drive.GetForgeItemId(path));
                // Each added file gets its own Forge item id starting with "urn:".
                Assert.NotEqual(drive.GetForgeItemId(path), drive.GetForgeItemId(home.Local("Hub/Project/other.dwg")));
                Assert.Equal(Environment.UserName, drive.GetUpdatedBy(path));
                // The cloud time is compared in UTC and the local one in local time, matching what
                // each call is expected to return.
                Assert.Equal(File.GetLastWriteTimeUtc(home.Cloud("Hub/Project/plan.dwg")), drive.GetCloudLastModifiedTime(path));
                Assert.Equal(File.GetLastWriteTime(path), drive.GetLastModifiedTime(path));
                // A path outside the drive gives an empty string rather than null.
                Assert.Equal(string.Empty, drive.GetHubId(Path.Combine(Path.GetTempPath(), "elsewhere.dwg")));
                Assert.Contains(wrapper.GetPropertyDefinitions(DriveType.BIM360), d => d.Id == "ForgeHubId");
            }
        }

        [Fact]
        public void TurnsPathsIntoPermanentIdsAndBack()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var drive = new DocsDrive();
                home.Cloud("Hub/a.dwg", "a");
                home.Local("new.dwg", "n");
                // The permanent id is not empty, stays the same on a second call and maps back to
                // the same workspace path.
                var id = drive.GetPermanentId(home.Local("Hub/a.dwg"));
                Assert.NotEmpty(id);
                Assert.Equal(id, drive.GetPermanentId(home.Local("Hub/a.dwg")));
                Assert.Equal(home.Local("Hub/a.dwg"), drive.GetWorkspacePath(id));
                // A local-only file has no permanent id and gives an empty string, while an
                // unknown id gives a null item.
                Assert.Equal(string.Empty, drive.GetPermanentId(home.Local("new.dwg")));
                Assert.Null(wrapper.PermanentIdToItem("unknown"));
                var itemIds = new[] { home.Local("Hub"), home.Local("Hub/a.dwg") }.Select(p => drive.GetFileItemByPath(p).Id);
                // Item ids map back to drive-relative paths in input order, using the platform
                // separator.
                Assert.Equal(new[] { "Hub", Path.Combine("Hub", "a.dwg") }, wrapper.ItemIdsToRelativePaths(itemIds));
            }
        }

        [Fact]
        public void FindsItemsByUrnIds()
        {
            using (var home = new HomeFolder())
            using (var wrapper = new DesktopConnectorApiWrapper())
            {
                var driveId = new DocsDrive().Drive.Id;
                home.Cloud("Hub/a.dwg", "a");
                Directory.CreateDirectory(home.Local("Hub/Project"));
                // Hub's contents merge the local Project folder and the cloud a.dwg, and the
                // expected order lists Project first.
                Assert.Equal(new[] { "Project", "a.dwg" }, wrapper.GetFolderContents(driveId, Urn("Hub")).Select(i => i.Name));
                Assert.Equal("Project", Assert.Single(wrapper.GetChildFolders(driveId, Urn("Hub"))).Name);
                var urns = new[] { Urn(Path.Combine("Hub", "a.dwg")), Urn(Path.Combine("Hub", "Project")) };
                // Items come back in the order of the urns passed in, with one lock status per
                // urn.
                Assert.Equal(new[] { "a.dwg", "Project" }, wrapper.UrnIdsToItems(driveId, urns).Select(i => i.Name));
                Assert.Equal(2, wrapper.GetLockStatus(driveId, urns).Count());
                // A urn for a path on neither side throws with ResourceNotFound.
                var missing = Assert.Throws<DesktopConnectorException>(() => wrapper.GetFolderContents(driveId, Urn("None")));
                Assert.Equal(ReturnCode.ResourceNotFound, missing.Code);
            }
        }

        private static string Urn(string relativePath)
        {
            return "dc-urn:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(relativePath));
        }
    }
}
