// Stand-in for Autodesk's Desktop Connector API, which can't be had here: it plays the Desktop
// Connector program on this machine. Its home is the folder that DESKTOP_CONNECTOR_HOME names:
// drives.json there lists the drives, cloud/<drive name> is each drive's cloud, laid out like its
// workspace, and state.json keeps what the cloud knows of its items beside their copies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Autodesk.DesktopConnector.API
{
    /// <summary>
    /// The Desktop Connector service, answering from its home folder
    /// </summary>
    public class DesktopConnectorService : IDisposable
    {
        private const string LocalStateId = "DesktopConnector.Core.LocalState";
        private const string CloudLastModifiedAtId = "Autodesk.DesktopConnector.Docs.CloudLastModifiedAt";
        private const string UpdatedById = "Autodesk.DesktopConnector.Docs.UpdatedBy";
        private static readonly string[] PropertyIds = { LocalStateId, CloudLastModifiedAtId, "ForgeHubId", "ForgeProjectId", "ForgeItemId", UpdatedById };
        private static readonly JsonSerializerOptions StateOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        public void Dispose()
        {
        }

        /// <summary>
        /// Succeeds when Desktop Connector is running
        /// </summary>
        public void Discover()
        {
            GetHome();
        }

        public string GetVersion()
        {
            GetHome();
            return typeof(DesktopConnectorService).Assembly.GetName().Version.ToString();
        }

        public IEnumerable<Drive> GetDrives()
        {
            return ReadDrives();
        }

        /// <summary>
        /// Whether each path, as given, lies in a drive's workspace
        /// </summary>
        public static IDictionary<string, bool> AreFilesInWorkspace(IEnumerable<string> paths)
        {
            var drives = ReadDrives();
            var result = new Dictionary<string, bool>();
            foreach (var path in paths)
            {
                result[path] = drives.Any(d => InWorkspace(d, path));
            }
            return result;
        }

        public IEnumerable<WorkspacePathToItemResult> GetItemsByWorkspacePaths(IEnumerable<string> paths)
        {
            var drives = ReadDrives();
            return paths.Select(p => new WorkspacePathToItemResult(FindItemByWorkspacePath(drives, p))).ToList();
        }

        public IEnumerable<Item> GetItemsByRelativePaths(Guid driveId, IEnumerable<string> relativePaths)
        {
            var drive = FindDrive(driveId);
            return relativePaths.Select(p => FindItem(drive, p)).Where(i => i != null).ToList();
        }

        public IEnumerable<Item> GetFolderContents(ItemId folderId)
        {
            var folder = GetItem(folderId);
            return ChildPaths(folder.Drive, folder.RelativePath).Select(p => FindItem(folder.Drive, p)).ToList();
        }

        public IEnumerable<Item> GetChildFolders(ItemId folderId)
        {
            return GetFolderContents(folderId).Where(i => i.IsFolder).ToList();
        }

        /// <summary>
        /// Creates the missing folders of the path, in the workspace and in the cloud, and returns the last one
        /// </summary>
        public Item GetOrCreateFolder(ItemId parentId, string relativePath)
        {
            var parent = GetItem(parentId);
            var path = Path.Combine(parent.RelativePath, relativePath);
            return FindItem(parent.Drive, path) ?? CreateFolder(parent.Drive, path);
        }

        public OperationResponse DeleteItems(IEnumerable<ItemId> itemIds)
        {
            var state = CloudState.Load();
            var success = true;
            foreach (var itemId in itemIds)
            {
                var item = FindItem(itemId);
                if (item == null)
                {
                    success = false;
                    continue;
                }
                Delete(state, item);
            }
            state.Save();
            return new OperationResponse { IsSuccess = success };
        }

        /// <summary>
        /// Copies each local file into the folder of the workspace and uploads it
        /// </summary>
        public OperationResponse AddFiles(ItemId folderId, IEnumerable<string> paths)
        {
            var folder = GetItem(folderId);
            var state = CloudState.Load();
            var success = true;
            foreach (var path in paths)
            {
                if (!File.Exists(path))
                {
                    success = false;
                    continue;
                }
                var relativePath = Path.Combine(folder.RelativePath, Path.GetFileName(path));
                Copy(path, LocalPath(folder.Drive, relativePath));
                Upload(state.Of(folder.Drive, relativePath), folder.Drive, relativePath);
            }
            state.Save();
            return new OperationResponse { IsSuccess = success };
        }

        public IEnumerable<PropertyDefinition> GetPropertyDefinitions(Guid driveId)
        {
            FindDrive(driveId);
            return PropertyIds.Select(id => new PropertyDefinition { Id = id }).ToList();
        }

        /// <summary>
        /// A value for each item and asked property that has one
        /// </summary>
        public PropertiesResponse GetProperties(IEnumerable<ItemId> itemIds, IEnumerable<string> propertyDefinitionIds)
        {
            var state = CloudState.Load();
            var values = new List<PropertyValue>();
            foreach (var item in itemIds.Select(GetItem).ToList())
            {
                foreach (var propertyId in propertyDefinitionIds)
                {
                    var value = GetProperty(state, item, propertyId);
                    if (value != null)
                    {
                        values.Add(new PropertyValue { RelativePath = item.RelativePath, Value = value });
                    }
                }
            }
            return new PropertiesResponse { Values = values };
        }

        /// <summary>
        /// A permanent id for each item on the server, kept in state.json
        /// </summary>
        public IEnumerable<ItemToPermanentIdResult> GetPermanentIds(IEnumerable<ItemId> itemIds)
        {
            var state = CloudState.Load();
            var results = new List<ItemToPermanentIdResult>();
            foreach (var itemId in itemIds)
            {
                var item = FindItem(itemId);
                if (item == null || !item.IsOnServer)
                {
                    results.Add(new ItemToPermanentIdResult { Result = Result.Failed });
                    continue;
                }
                var itemState = state.Of(item.Drive, item.RelativePath);
                itemState.PermanentId ??= Guid.NewGuid().ToString("N");
                results.Add(new ItemToPermanentIdResult { Result = Result.Success, PermanentId = itemState.PermanentId });
            }
            state.Save();
            return results;
        }

        public IEnumerable<ItemResult> GetItemsByPermanentIds(IEnumerable<string> permanentIds)
        {
            var state = CloudState.Load();
            var drives = ReadDrives();
            return permanentIds.Select(id => new ItemResult(FindItemByPermanentId(state, drives, id))).ToList();
        }

        public LockStatusResponse GetLockStatus(IEnumerable<ItemId> itemIds)
        {
            var state = CloudState.Load();
            return new LockStatusResponse { Status = itemIds.Select(GetItem).Select(i => LockStatusOf(state, i)).ToList() };
        }

        public LockResponse LockFile(ItemId itemId)
        {
            return SetLock(itemId, true);
        }

        public LockResponse UnlockFile(ItemId itemId)
        {
            return SetLock(itemId, false);
        }

        /// <summary>
        /// Downloads what the cloud changed and uploads what the workspace changed; a conflict stays
        /// </summary>
        public OperationResponse SyncFiles(IEnumerable<ItemId> itemIds)
        {
            var state = CloudState.Load();
            var success = true;
            foreach (var item in itemIds.Select(GetItem).ToList())
            {
                success &= Sync(state, item.Drive, item.RelativePath);
            }
            state.Save();
            return new OperationResponse { IsSuccess = success };
        }

        /// <summary>
        /// Marks the items, so that the next Open syncs them first
        /// </summary>
        public void SyncOnNextOpen(IEnumerable<ItemId> itemIds)
        {
            var state = CloudState.Load();
            foreach (var item in itemIds.Select(GetItem).ToList())
            {
                state.Of(item.Drive, item.RelativePath).SyncOnNextOpen = true;
            }
            state.Save();
        }

        public void QueueSyncAndSetLockStatus(ItemId itemId, bool shouldBeLocked)
        {
            var item = GetItem(itemId);
            var state = CloudState.Load();
            Sync(state, item.Drive, item.RelativePath);
            // The item again, as the sync may have put it on the server
            SetLock(state, GetItem(itemId), shouldBeLocked);
            state.Save();
        }

        /// <summary>
        /// The commands that fit the items of the context
        /// </summary>
        public IEnumerable<Command> GetCommands(CommandContext context)
        {
            var items = context.ItemIds.Select(GetItem).ToList();
            var ids = new List<string> { "Platform.Sync", "Platform.Delete" };
            if (items.All(i => !i.IsFolder))
            {
                ids.Add("Platform.Open");
                ids.Add("Platform.Download");
            }
            if (items.All(i => !i.IsFolder && i.IsOnServer && File.Exists(i.WorkspacePath)))
            {
                ids.Add("Platform.ClearCache");
            }
            if (items.Count == 1 && items[0].IsFolder)
            {
                ids.Add("Platform.NewFolder");
            }
            return ids.Select(id => new Command { Id = id }).ToList();
        }

        public OperationResponse ExecuteCommand(Command command, CommandContext context)
        {
            var state = CloudState.Load();
            var success = true;
            foreach (var item in context.ItemIds.Select(GetItem).ToList())
            {
                var itemState = state.Of(item.Drive, item.RelativePath);
                switch (command.Id)
                {
                    case "Platform.Open":
                        success &= !itemState.SyncOnNextOpen || Sync(state, item.Drive, item.RelativePath);
                        itemState.SyncOnNextOpen = false;
                        if (!File.Exists(item.WorkspacePath))
                        {
                            Download(itemState, item.Drive, item.RelativePath);
                        }
                        break;
                    case "Platform.Sync":
                        success &= Sync(state, item.Drive, item.RelativePath);
                        break;
                    case "Platform.Download":
                        Download(itemState, item.Drive, item.RelativePath);
                        break;
                    case "Platform.ClearCache":
                        File.Delete(item.WorkspacePath);
                        break;
                    case "Platform.Delete":
                        Delete(state, item);
                        break;
                    case "Platform.NewFolder":
                        var name = "New folder";
                        for (var n = 2; FindItem(item.Drive, Path.Combine(item.RelativePath, name)) != null; n++)
                        {
                            name = string.Format("New folder ({0})", n);
                        }
                        CreateFolder(item.Drive, Path.Combine(item.RelativePath, name));
                        break;
                }
            }
            state.Save();
            return new OperationResponse { IsSuccess = success };
        }

        private static string GetHome()
        {
            var home = Environment.GetEnvironmentVariable("DESKTOP_CONNECTOR_HOME");
            if (string.IsNullOrEmpty(home))
            {
                throw new DesktopConnectorNotInstalledException();
            }
            if (!File.Exists(Path.Combine(home, "drives.json")))
            {
                throw new DesktopConnectorNotRunningException();
            }
            return home;
        }

        private static List<Drive> ReadDrives()
        {
            var home = GetHome();
            var drives = JsonSerializer.Deserialize<List<Drive>>(File.ReadAllText(Path.Combine(home, "drives.json")));
            foreach (var drive in drives)
            {
                drive.WorkspaceLocation = Path.GetFullPath(drive.WorkspaceLocation, home);
            }
            return drives;
        }

        private static Drive FindDrive(Guid driveId)
        {
            return ReadDrives().FirstOrDefault(d => d.Id == driveId) ?? throw new ApiException("Unknown drive " + driveId);
        }

        private static bool InWorkspace(Drive drive, string path)
        {
            return path.StartsWith(drive.WorkspaceLocation, StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalPath(Drive drive, string relativePath)
        {
            return Path.TrimEndingDirectorySeparator(Path.Combine(drive.WorkspaceLocation, relativePath));
        }

        private static string CloudPath(Drive drive, string relativePath)
        {
            return Path.Combine(GetHome(), "cloud", drive.Name, relativePath);
        }

        private static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// The item at the relative path, from its workspace and cloud copies; null when it has none
        /// </summary>
        private static Item FindItem(Drive drive, string relativePath)
        {
            var local = LocalPath(drive, relativePath);
            var cloud = CloudPath(drive, relativePath);
            if (!Exists(local) && !Exists(cloud))
            {
                return null;
            }
            return new Item
            {
                Id = new ItemId(drive.Id, relativePath),
                Name = Path.GetFileName(local),
                IsFolder = Directory.Exists(local) || Directory.Exists(cloud),
                IsOnServer = Exists(cloud),
                RelativePath = relativePath,
                WorkspacePath = local,
                LastModifiedDate = File.GetLastWriteTime(Exists(local) ? local : cloud),
                Drive = drive
            };
        }

        private static Item FindItem(ItemId itemId)
        {
            return FindItem(FindDrive(itemId.DriveId), itemId.RelativePath);
        }

        private static Item GetItem(ItemId itemId)
        {
            return FindItem(itemId) ?? throw new ApiException("Unknown item " + itemId.RelativePath);
        }

        private static Item FindItemByWorkspacePath(List<Drive> drives, string path)
        {
            var drive = drives.FirstOrDefault(d => InWorkspace(d, path));
            if (drive == null)
            {
                return null;
            }
            var relativePath = Path.GetRelativePath(drive.WorkspaceLocation, path);
            if (relativePath == ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return null;
            }
            return FindItem(drive, relativePath == "." ? string.Empty : relativePath);
        }

        private static Item FindItemByPermanentId(CloudState state, List<Drive> drives, string permanentId)
        {
            foreach (var drive in drives.Where(d => state.ContainsKey(d.Name)))
            {
                foreach (var entry in state[drive.Name].Where(e => e.Value.PermanentId == permanentId))
                {
                    return FindItem(drive, entry.Key);
                }
            }
            return null;
        }

        /// <summary>
        /// The relative paths of a folder's children, workspace and cloud together, each once
        /// </summary>
        private static IEnumerable<string> ChildPaths(Drive drive, string relativePath)
        {
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var folder in new[] { LocalPath(drive, relativePath), CloudPath(drive, relativePath) }.Where(Directory.Exists))
            {
                names.UnionWith(Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
            }
            return names.Select(n => Path.Combine(relativePath, n)).ToList();
        }

        private static Item CreateFolder(Drive drive, string relativePath)
        {
            Directory.CreateDirectory(LocalPath(drive, relativePath));
            Directory.CreateDirectory(CloudPath(drive, relativePath));
            return FindItem(drive, relativePath);
        }

        private static void Delete(CloudState state, Item item)
        {
            foreach (var path in new[] { item.WorkspacePath, CloudPath(item.Drive, item.RelativePath) })
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                File.Delete(path);
            }
            state.Forget(item.Drive, item.RelativePath);
        }

        /// <summary>
        /// Copies a file, keeping its last write time, and returns that time
        /// </summary>
        private static DateTime Copy(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(from, to, true);
            var time = File.GetLastWriteTimeUtc(from);
            File.SetLastWriteTimeUtc(to, time);
            return time;
        }

        private static void Upload(ItemState itemState, Drive drive, string relativePath)
        {
            itemState.LastSync = Copy(LocalPath(drive, relativePath), CloudPath(drive, relativePath));
            itemState.ForgeItemId ??= "urn:adsk.wipprod:dm.lineage:" + Guid.NewGuid().ToString("N");
            itemState.Version++;
            itemState.UpdatedBy = Environment.UserName;
        }

        private static void Download(ItemState itemState, Drive drive, string relativePath)
        {
            itemState.LastSync = Copy(CloudPath(drive, relativePath), LocalPath(drive, relativePath));
        }

        private static bool Sync(CloudState state, Drive drive, string relativePath)
        {
            var item = FindItem(drive, relativePath);
            if (item.IsFolder)
            {
                CreateFolder(drive, relativePath);
                var success = true;
                foreach (var path in ChildPaths(drive, relativePath))
                {
                    success &= Sync(state, drive, path);
                }
                return success;
            }
            var itemState = state.Of(drive, relativePath);
            switch (LocalStateOf(item, itemState))
            {
                case "Not cached":
                case "Stale":
                    Download(itemState, drive, relativePath);
                    break;
                case "New":
                case "Modified":
                    Upload(itemState, drive, relativePath);
                    break;
                case "Conflict":
                    return false;
            }
            return true;
        }

        /// <summary>
        /// New, Not cached, Cached, Modified, Stale or Conflict, from the two copies and the last sync
        /// </summary>
        private static string LocalStateOf(Item item, ItemState itemState)
        {
            if (item.IsFolder || !item.IsOnServer)
            {
                return item.IsOnServer ? "Cached" : "New";
            }
            if (!File.Exists(item.WorkspacePath))
            {
                return "Not cached";
            }
            var cloud = CloudPath(item.Drive, item.RelativePath);
            if (File.ReadAllBytes(item.WorkspacePath).AsSpan().SequenceEqual(File.ReadAllBytes(cloud)))
            {
                return "Cached";
            }
            var localTime = File.GetLastWriteTimeUtc(item.WorkspacePath);
            var cloudTime = File.GetLastWriteTimeUtc(cloud);
            var localChanged = itemState.LastSync.HasValue ? localTime > itemState.LastSync : localTime > cloudTime;
            var cloudChanged = itemState.LastSync.HasValue ? cloudTime > itemState.LastSync : !localChanged;
            if (localChanged && cloudChanged)
            {
                return "Conflict";
            }
            return localChanged ? "Modified" : "Stale";
        }

        private static object GetProperty(CloudState state, Item item, string propertyId)
        {
            var itemState = state.Of(item.Drive, item.RelativePath);
            switch (propertyId)
            {
                case LocalStateId:
                    return LocalStateOf(item, itemState);
                case CloudLastModifiedAtId:
                    return item.IsOnServer ? File.GetLastWriteTimeUtc(CloudPath(item.Drive, item.RelativePath)) : null;
                case "ForgeHubId":
                    return state.Inherited(item, s => s.ForgeHubId);
                case "ForgeProjectId":
                    return state.Inherited(item, s => s.ForgeProjectId);
                case "ForgeItemId":
                    return itemState.ForgeItemId;
                case UpdatedById:
                    return itemState.UpdatedBy;
            }
            return null;
        }

        private static LockStatus LockStatusOf(CloudState state, Item item)
        {
            if (item.IsFolder || !item.IsOnServer)
            {
                return new LockStatus { State = LockState.LockingNotSupported, CanLock = FeatureAvailability.NotAvailable };
            }
            var itemState = state.Of(item.Drive, item.RelativePath);
            var lockState = LockState.NotLocked;
            if (itemState.LockOwner != null)
            {
                lockState = itemState.LockOwner == Environment.UserName ? LockState.LockedByMe : LockState.LockedByOther;
            }
            return new LockStatus
            {
                State = lockState,
                LockOwner = itemState.LockOwner,
                LockTime = itemState.LockTime ?? default(DateTime),
                CanLock = FeatureAvailability.Available
            };
        }

        private LockResponse SetLock(ItemId itemId, bool locked)
        {
            var item = GetItem(itemId);
            var state = CloudState.Load();
            var result = SetLock(state, item, locked);
            state.Save();
            return new LockResponse { Result = result };
        }

        /// <summary>
        /// Locks or unlocks a file for the current user; another user's lock stays
        /// </summary>
        private static LockResult SetLock(CloudState state, Item item, bool locked)
        {
            switch (LockStatusOf(state, item).State)
            {
                case LockState.LockingNotSupported:
                    return LockResult.LockingNotSupported;
                case LockState.LockedByOther:
                    return LockResult.LockedByOther;
            }
            var itemState = state.Of(item.Drive, item.RelativePath);
            itemState.LockOwner = locked ? Environment.UserName : null;
            itemState.LockTime = locked ? DateTime.UtcNow : null;
            return locked ? LockResult.LockHeld : LockResult.NotLocked;
        }

        /// <summary>
        /// What the cloud knows of its items, by drive name and relative path, kept in state.json
        /// </summary>
        private class CloudState : Dictionary<string, Dictionary<string, ItemState>>
        {
            public static CloudState Load()
            {
                var file = Path.Combine(GetHome(), "state.json");
                return File.Exists(file) ? JsonSerializer.Deserialize<CloudState>(File.ReadAllText(file)) : new CloudState();
            }

            public void Save()
            {
                File.WriteAllText(Path.Combine(GetHome(), "state.json"), JsonSerializer.Serialize(this, StateOptions));
            }

            public ItemState Of(Drive drive, string relativePath)
            {
                if (!ContainsKey(drive.Name))
                {
                    this[drive.Name] = new Dictionary<string, ItemState>();
                }
                if (!this[drive.Name].ContainsKey(relativePath))
                {
                    this[drive.Name][relativePath] = new ItemState();
                }
                return this[drive.Name][relativePath];
            }

            /// <summary>
            /// The value that the item or the nearest folder above it has
            /// </summary>
            public string Inherited(Item item, Func<ItemState, string> property)
            {
                for (var path = item.RelativePath; path != null; path = Path.GetDirectoryName(path))
                {
                    var value = property(Of(item.Drive, path));
                    if (value != null)
                    {
                        return value;
                    }
                }
                return null;
            }

            public void Forget(Drive drive, string relativePath)
            {
                if (!ContainsKey(drive.Name))
                {
                    return;
                }
                foreach (var key in this[drive.Name].Keys.Where(k => k == relativePath || k.StartsWith(relativePath + Path.DirectorySeparatorChar, StringComparison.Ordinal)).ToList())
                {
                    this[drive.Name].Remove(key);
                }
            }
        }

        private class ItemState
        {
            public string ForgeHubId { get; set; }
            public string ForgeProjectId { get; set; }
            public string ForgeItemId { get; set; }
            public int Version { get; set; }
            public string UpdatedBy { get; set; }
            public string PermanentId { get; set; }
            public DateTime? LastSync { get; set; }
            public string LockOwner { get; set; }
            public DateTime? LockTime { get; set; }
            public bool SyncOnNextOpen { get; set; }
        }
    }
}
