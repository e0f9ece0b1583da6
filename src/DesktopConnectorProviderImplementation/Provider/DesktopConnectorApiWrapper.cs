using Autodesk.Belretec;
using Autodesk.DesktopConnector.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalvoTix
{
    /// <summary>
    /// This class serves as the UAL Desktop Connector provider's wrapper around DesktopConnector API.
    /// </summary>
    public class DesktopConnectorApiWrapper : IDisposable
    {
        private bool disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public DesktopConnectorApiWrapper()
        {
            // The service is created eagerly and owned by this wrapper, which disposes it.
            _service = new DesktopConnectorService();
        }

        #region IDisposable Support

        /// <summary>
        /// Disposes the service
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) method
            Dispose(true);
            // Skips the finalizer once cleanup has run explicitly.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the service
        /// </summary>
        /// <param name="disposing">If true, managed resources should be disposed, otherwise only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops. Other members don't check it.
            if (!disposed)
            {
                // On the finalizer path the service is left alone, since it may already have been
                // finalized.
                if (disposing)
                {
                    _service.Dispose();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DesktopConnectorApiWrapper()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) method
            Dispose(false);
        }
        #endregion
        #region Local members
        private readonly DesktopConnectorService _service;
        protected readonly Dictionary<DriveType, Drive> _drives = new Dictionary<DriveType, Drive>();
        protected readonly Dictionary<DriveType, List<PropertyDefinition>> _propertyDefs = new Dictionary<DriveType, List<PropertyDefinition>>();
        private const string ID_PREFIX = "dc-urn:";
        #endregion
        #region Local functions

        /// <summary>
        /// Indicate if the specified files are local synced and valid
        /// </summary>
        /// <param name="filePaths">Absolute file paths</param>
        /// <returns>Key: absolute file path; Value: sync state </returns>
        public static IDictionary<string, bool> AreFilesInWorkspace(IEnumerable<string> filePaths)
        {
            // Static, so it works without an instance or its service.
            return WrapApiCallWithReturn(() => { return DesktopConnectorService.AreFilesInWorkspace(filePaths); });
        }

        /// <summary>
        /// Get the drive information
        /// </summary>
        /// <param name="driveType">Drive type</param>
        /// <returns>Drive object</returns>
        public virtual Drive GetDrive(DriveType driveType)
        {
            // Only drives that were found are cached, so a missing drive is looked up again on
            // every call. Cached drives are kept for the wrapper's lifetime and never refreshed.
            if (!_drives.ContainsKey(driveType))
            {
                // A drive matches when its DriveType string equals the description of the enum
                // value.
                var drive = GetDrives().FirstOrDefault(s => s.DriveType == driveType.GetDescription());
                if (drive != null)
                {
                    _drives[driveType] = drive;
                }
            }
            return _drives.ContainsKey(driveType) ? _drives[driveType] : null;
        }

        /// <summary>
        /// Get the property definitions
        /// </summary>
        /// <param name="driveType">Drive type</param>
        /// <returns>PropertyDefinition collection</returns>
        public virtual List<PropertyDefinition> GetPropertyDefinitions(DriveType driveType)
        {
            // When no drive is found, nothing is cached and null is returned.
            if (!_propertyDefs.ContainsKey(driveType))
            {
                Drive drive = GetDrive(driveType);
                if (drive != null)
                {
                    // ToList fixes the definitions in the cache. Callers receive that same list
                    // instance, so any change they make shows up in later calls.
                    _propertyDefs[driveType] = GetPropertyDefinitions(drive.Id).ToList();
                }
            }
            return _propertyDefs.ContainsKey(driveType) ? _propertyDefs[driveType] : null;
        }

        /// <summary>
        /// Indicate if the specified drive or the connected workspace is available
        /// </summary>
        public virtual void GetAvailability()
        {
            WrapApiCall(() =>
            {
                // Availability is reported only by failure: when Discover throws, the caller gets
                // the converted DesktopConnectorException, and success returns nothing.
                _service.Discover();
            });
        }

        /// <summary>
        /// Get the DesktopConnector production version
        /// </summary>
        /// <returns>The version</returns>
        public virtual string GetVersion()
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetVersion();
            });
        }

        /// <summary>
        /// Get drive definitions
        /// </summary>
        /// <returns>Drive collection</returns>
        public virtual IEnumerable<Drive> GetDrives()
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetDrives();
            });
        }

        /// <summary>
        /// Get property definitions
        /// </summary>
        /// <param name="driveId">The target drive</param>
        /// <returns>PropertyDefinition collection</returns>
        public virtual IEnumerable<PropertyDefinition> GetPropertyDefinitions(Guid driveId)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetPropertyDefinitions(driveId);
            });
        }

        /// <summary>
        /// Get the contents (files and folders) of the given folder
        /// </summary>
        /// <param name="parentFolderId">Parent folder</param>
        /// <returns>The contents of the folder</returns>
        public virtual IEnumerable<Item> GetFolderContents(ItemId parentFolderId)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetFolderContents(parentFolderId);
            });
        }

        /// <summary>
        /// Get the contents (files and folders) of the given folder
        /// </summary>
        /// <param name="driveId">The target drive</param>
        /// <param name="parentFolderId">Parent folder urn id</param>
        /// <returns>The contents of the folder</returns>
        public virtual IEnumerable<Item> GetFolderContents(Guid driveId, string parentFolderId)
        {
            var folder = UrnIdToItem(driveId, parentFolderId);
            // The empty list is returned only when the lookup yields a null item; no match at all
            // throws inside UrnIdToItem.
            if (folder == null)
            {
                return new List<Item>();
            }
            return GetFolderContents(folder.Id);
        }

        /// <summary>
        /// Get the child folders of the given folder
        /// </summary>
        /// <param name="parentFolderId">Parent folder.</param>
        /// <returns>The child folders of the folder.</returns>
        public virtual IEnumerable<Item> GetChildFolders(ItemId parentFolderId)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetChildFolders(parentFolderId);
            });
        }

        /// <summary>
        /// Get the child folders of the given folder
        /// </summary>
        /// <param name="driveId">The target drive</param>
        /// <param name="parentFolderId">Parent folder urn id.</param>
        /// <returns>The child folders of the folder.</returns>
        public virtual IEnumerable<Item> GetChildFolders(Guid driveId, string parentFolderId)
        {
            var folder = UrnIdToItem(driveId, parentFolderId);
            // Same fallback as the GetFolderContents overload above.
            if (folder == null)
            {
                return new List<Item>();
            }
            return GetChildFolders(folder.Id);
        }

        /// <summary>
        /// Get the lock status of an item.
        /// </summary>
        /// <param name="itemId">Item id.</param>
        /// <returns>Item lock status.</returns>
        public virtual LockStatus GetLockStatus(ItemId itemId)
        {
            var res = GetLockStatus(new ItemId[] { itemId });
            // Null unless the service returns exactly one status for the single id.
            if (res == null || res.Count() != 1)
            {
                return null;
            }
            return res.First();
        }

        /// <summary>
        /// Get the lock status of multiple items.
        /// </summary>
        /// <param name="itemIds">Item id collection.</param>
        /// <returns>Item lock status collection.</returns>
        public virtual IEnumerable<LockStatus> GetLockStatus(IEnumerable<ItemId> itemIds)
        {
            // Empty input returns an empty list without a service call. Count() enumerates itemIds
            // once and the service enumerates it again, so a lazy sequence runs twice.
            if (itemIds.Count() == 0)
            {
                return new List<LockStatus>();
            }
            var response = WrapApiCallWithReturn(() =>
            {
                return _service.GetLockStatus(itemIds);
            });
            return response.Status;
        }

        /// <summary>
        /// Get the lock status of multiple items.
        /// </summary>
        /// <param name="driveId">The target drive</param>
        /// <param name="urnIds">Item id urn collection.</param>
        /// <returns>Item lock status collection.</returns>
        public virtual IEnumerable<LockStatus> GetLockStatus(Guid driveId, IEnumerable<string> urnIds)
        {
            if (urnIds.Count() == 0)
            {
                return new List<LockStatus>();
            }
            // Ids without the prefix become empty paths and are still sent to the lookup.
            var items = UrnIdsToItems(driveId, urnIds);
            return GetLockStatus(items.Select(s => s.Id));
        }

        /// <summary>
        /// Get the properties of items.
        /// </summary>
        /// <param name="itemIds">Item id collection.</param>
        /// <param name="propertyDefinitionIds">Property definition id collection.</param>
        /// <returns>Item property value collection.</returns>
        public virtual IEnumerable<PropertyValue> GetProperties(IEnumerable<ItemId> itemIds, IEnumerable<string> propertyDefinitionIds)
        {
            // If either collection is empty, an empty list is returned and the service is not
            // called.
            if (itemIds.Count() == 0 || propertyDefinitionIds.Count() == 0)
            {
                return new List<PropertyValue>();
            }
            var response = WrapApiCallWithReturn(() =>
            {
                return _service.GetProperties(itemIds, propertyDefinitionIds);
            });
            return response.Values;
        }

        /// <summary>
        /// Convert the given id to corresponding item
        /// </summary>
        /// <param name="driveId">The target drive</param>
        /// <param name="urnId">The urn of an item</param>
        /// <returns>The target item</returns>
        protected virtual Item UrnIdToItem(Guid driveId, string urnId)
        {
            var path = ConvertIdToPath(urnId);
            var items = WrapApiCallWithReturn(() =>
            {
                return _service.GetItemsByRelativePaths(driveId, new string[] { path });
            });
            // When nothing is found, this throws ResourceNotFound instead of returning null. When
            // several items match, only the first is used.
            if (items.Count() == 0)
            {
                var errmsg = string.Format("The current path \"{0}\" doesn't exist.", path);
                throw new DesktopConnectorException(ReturnCode.ResourceNotFound, errmsg);
            }
            return items.First();
        }

        /// <summary>
        /// Convert the given id to corresponding item
        /// </summary>
        /// <param name="driveId">The target drive</param>
        /// <param name="urnIds">Ids of items</param>
        /// <returns>The corresponding unique items</returns>
        public virtual IEnumerable<Item> UrnIdsToItems(Guid driveId, IEnumerable<string> urnIds)
        {
            if (urnIds.Count() == 0)
            {
                return new List<Item>();
            }
            // relativePaths keep the order of urnIds. Empty input skips the service.
            List<string> relativePaths = urnIds.ToList().ConvertAll(ConvertIdToPath);
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetItemsByRelativePaths(driveId, relativePaths);
            });
        }

        /// <summary>
        /// Convert the given id to corresponding permanent id
        /// </summary>
        /// <param name="itemIds">Ids of items</param>
        /// <returns>The corresponding unique permanent ids without duplication</returns>
        public virtual IEnumerable<string> ItemIdsToPermanentIds(IEnumerable<ItemId> itemIds)
        {
            if (itemIds.Count() == 0)
            {
                return new List<string>();
            }
            // The projection is deferred and runs when the result is enumerated. Failed lookups
            // become empty strings, so there is one entry per service result.
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetPermanentIds(itemIds);
            }).Select(s => s.Result == Result.Success ? s.PermanentId : string.Empty);
        }

        /// <summary>
        /// Convert the given id to corresponding relative path
        /// </summary>
        /// <param name="itemIds">Ids of items</param>
        /// <returns>The relative paths of the corresponding unique items without duplication</returns>
        public virtual IEnumerable<string> ItemIdsToRelativePaths(IEnumerable<ItemId> itemIds)
        {
            if (itemIds.Count() == 0)
            {
                return new List<string>();
            }
            // permanentIds is still deferred; the service call below enumerates it, which runs the
            // projection. Failed ids go in as empty strings.
            var permanentIds = ItemIdsToPermanentIds(itemIds);
            // Item is read only for successful results; other results become empty strings.
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetItemsByPermanentIds(permanentIds);
            }).Select(s => s.Result == Result.Success ? s.Item.RelativePath : string.Empty);
        }

        /// <summary>
        /// Convert the given permanent id to corresponding item. 
        /// Since each call is relatively slow. Do not call it in a loop.
        /// </summary>
        /// <param name="permanentId">Permanent id</param>
        /// <returns>The corresponding unique item</returns>
        public Item PermanentIdToItem(string permanentId)
        {
            // Null or empty returns null with no service call.
            if (string.IsNullOrEmpty(permanentId))
            {
                return null;
            }
            var results = WrapApiCallWithReturn(() =>
            {
                return _service.GetItemsByPermanentIds(new string[] { permanentId });
            }).Where(r => r.Result == Result.Success);
            // Only successful results count. The filtered sequence is enumerated once by Count()
            // and again by First().
            return results.Count() > 0 ? results.First().Item : null;
        }

        /// <summary>
        /// Gets a list of items given a list of full workspace (i.e. C:\testdrive\file.dwg) paths.
        /// </summary>
        /// <param name="fullPathToWorkspaceItems">list of full workspace paths to locate items for</param>
        /// <returns>
        /// Returns a list of <see cref="WorkspacePathToItemResult" /> where each item has the following mapping rule:
        ///         - If fullPathToWorkspaceItems[i] is contained within the Desktop Connector workspace: element at i is the corresponding <see cref="Item"/> or <c>null</c> if Desktop Connector could not resolve the item.
        ///         - If fullPathToWorkspaceItems[i] is not contained within the Desktop Connector workspace: element at i is null.
        /// </returns>
        public virtual IEnumerable<WorkspacePathToItemResult> GetItemsByWorkspacePaths(IEnumerable<string> fullPathToWorkspaceItems)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.GetItemsByWorkspacePaths(fullPathToWorkspaceItems);
            });
        }

        /// <summary>
        /// Ensures that all provided files are synced the next time the files are opened.
        /// </summary>
        /// <param name="filenames">list of full workspace paths for which to sync on open</param>
        /// <returns>
        /// Returns <c>true</c> if the supplied list is successfully passed to Desktop Connector, <c>false</c> if any path could not be resolved. Throws an exception otherwise.
        /// Note: This method does not wait for the operation to finish, large numbers of items may take a few minutes to fully execute.
        /// The service will return true as soon as the request has been accepted.
        /// </returns>
        public virtual bool SyncOnNextOpen(IEnumerable<string> filenames)
        {
            var items = WrapApiCallWithReturn(() =>
            {
                return _service.GetItemsByWorkspacePaths(filenames);
            });
            // All-or-nothing: if any path fails to resolve, false is returned and nothing is
            // queued.
            if (items.Any(a => a.Result != Result.Success || a.Item == null))
            {
                return false;
            }
            WrapApiCall(() =>
            {
                // items is enumerated again here. Every element was checked above to have a
                // non-null Item.
                _service.SyncOnNextOpen(items.Select(s => s.Item.Id));
            });
            return true;
        }

        /// <summary>
        /// Ensures that a provided item is synced the next time the file is opened.
        /// </summary>
        /// <param name="targetItem">Item id for which to queue a synchronization.</param>
        /// <param name="shouldBeLocked">If the item needs to be locked and synced or just unlocked.</param>
        public virtual void QueueSyncAndSetLockStatus(ItemId targetItem, bool shouldBeLocked)
        {
            WrapApiCall(() =>
            {
                _service.QueueSyncAndSetLockStatus(targetItem, shouldBeLocked);
            });
        }

        /// <summary>
        /// Locks a file.
        /// </summary>
        /// <param name="itemId">Item id to lock.</param>        
        /// <returns>
        /// If the file lock status is confirmed as LockHeld; otherwise, false.
        /// </returns>
        public virtual bool LockFile(ItemId itemId)
        {
            return WrapApiCallWithReturn(() =>
            {
                // Only LockHeld yields true. Every other LockResult collapses to false, so callers
                // can't tell why the lock was not taken.
                return _service.LockFile(itemId);
            }).Result == LockResult.LockHeld;
        }

        /// <summary>
        /// Unlocks a file.
        /// </summary>
        /// <param name="itemId">Item id to unlock.</param>        
        /// <returns>
        /// The lock response of the unlock request.
        /// </returns>
        public virtual LockResponse UnlockFile(ItemId itemId)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.UnlockFile(itemId);
            });
        }

        /// <summary>
        /// Execute a desktop connector command against the specified command context
        /// </summary>
        /// <param name="commandContext">Command context</param>
        /// <param name="commandId">Command Id</param>
        /// <returns>Whether the command was invoked sucessfully</returns>
        public virtual bool ExecuteCommand(CommandContext commandContext, CommandId commandId)
        {
            // Starts true, so a command missing from the context is reported as success without
            // anything being run.
            bool result = true;
            var commands = WrapApiCallWithReturn(() =>
            {
                return _service.GetCommands(commandContext);
            });
            // Command ids are matched case-insensitively against the description of commandId.
            var command = commands.FirstOrDefault(m => string.Equals(commandId.GetDescription(), m.Id, StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                result = WrapApiCallWithReturn(() =>
                {
                    return _service.ExecuteCommand(command, commandContext);
                }).IsSuccess;
            }
            return result;
        }

        /// <summary>
        /// If the path doesn't exist in drive, create folder along the path
        /// </summary>
        /// <param name="parentFolderId">Parent folder id</param>
        /// <param name="relativePath">Path relative to the parent folder</param>
        /// <returns>The last sub folder of the path</returns>
        public virtual FileItem GetOrCreateFolder(ItemId parentFolderId, string relativePath)
        {
            var folder = WrapApiCallWithReturn(() =>
            {
                return _service.GetOrCreateFolder(parentFolderId, relativePath);
            });
            // A null folder from the service gives null rather than a FileItem.
            return folder == null ? null : new FileItem(folder);
        }

        /// <summary>
        /// Delete an item
        /// </summary>
        /// <param name="itemId">Item to be deleted</param>
        /// <returns>True - succeed; False - fail</returns>
        public virtual bool DeleteItem(ItemId itemId)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.DeleteItems(new List<ItemId> { itemId });
            }).IsSuccess;
        }

        /// <summary>
        /// Add the local file to the workspace
        /// </summary>
        /// <param name="parentFolderId">Parent folder id</param>
        /// <param name="fullPathsOfFilesToAdd">absolute file path to be added</param>
        /// <returns>If the file is added successfully</returns>
        public virtual bool AddFile(ItemId parentFolderId, string fullPathsOfFilesToAdd)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.AddFiles(parentFolderId, new List<string> { fullPathsOfFilesToAdd });
            }).IsSuccess;
        }

        /// <summary>
        /// Syncs files in the workspace with their cloud locations, ensuring the latest versions are present. 
        /// </summary>
        /// <param name="itemIds">the items to sync.</param>
        /// <returns>True if the operation was successful; otherwise, false.</returns>
        public virtual bool SyncFiles(IEnumerable<ItemId> itemIds)
        {
            return WrapApiCallWithReturn(() =>
            {
                return _service.SyncFiles(itemIds);
            }).IsSuccess;
        }

        /// <summary>
        /// Convert the given id to path
        /// </summary>
        /// <param name="id"></param>
        /// <returns>Path of the given id</returns>
        protected virtual string ConvertIdToPath(string id)
        {
            // The prefix match is ordinal and case-sensitive. Any other id maps to an empty path
            // rather than throwing, and a null id throws before that.
            if (!id.StartsWith(ID_PREFIX, StringComparison.Ordinal))
            {
                return string.Empty;
            }
            // Everything after the prefix is Base64 of a UTF-8 relative path, e.g. "dc-urn:YQ=="
            // gives "a". Malformed Base64 throws FormatException here, outside the wrappers, so it
            // reaches callers unconverted.
            return Encoding.UTF8.GetString(Convert.FromBase64String(id.Substring(ID_PREFIX.Length)));
        }
        #endregion
        #region Static members

        /// <summary>
        /// Invoke a function call to service by handling the exceptions and converting the errors
        /// </summary>
        /// <param name="function">The function to be invoked</param>
        protected static void WrapApiCall(Action function)
        {
            // Each known Desktop Connector failure becomes a DesktopConnectorException with a
            // matching ReturnCode. The compiler rejects a catch for a base type placed ahead of a
            // derived one, so Exception must stay last.
            try
            {
                function();
            }
            catch (DesktopConnectorNotInstalledException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorNotInstalledError);
            }
            catch (DesktopConnectorNotRunningException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorNotRunningError);
            }
            catch (DesktopConnectorForcedUpdateException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorForcedUpdateError);
            }
            catch (DesktopConnectorRequiresUpdateException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorRequiresUpdateError);
            }
            catch (DesktopConnectorApiRequiresUpdateException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorApiRequiresUpdateError);
            }
            catch (ApiException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorApiError);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new DesktopConnectorException(ReturnCode.InternalError, ex);
            }
        }

        /// <summary>
        /// Invoke a function call to service by handling the exceptions and converting the errors
        /// </summary>
        /// <typeparam name="T">Return object type</typeparam>
        /// <param name="function">The function to be invoked</param>
        /// <returns>The return value</returns>
        protected static T WrapApiCallWithReturn<T>(Func<T> function)
        {
            // Same mapping as WrapApiCall. Only the call itself is guarded: a lazily evaluated
            // result that fails while it is enumerated later throws outside this try and is not
            // converted.
            try
            {
                return function();
            }
            catch (DesktopConnectorNotInstalledException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorNotInstalledError);
            }
            catch (DesktopConnectorNotRunningException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorNotRunningError);
            }
            catch (DesktopConnectorForcedUpdateException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorForcedUpdateError);
            }
            catch (DesktopConnectorRequiresUpdateException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorRequiresUpdateError);
            }
            catch (DesktopConnectorApiRequiresUpdateException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorApiRequiresUpdateError);
            }
            catch (ApiException)
            {
                throw new DesktopConnectorException(ReturnCode.DesktopConnectorApiError);
            }
            catch (Exception ex)
            {
                // Unlike WrapApiCall, only the message of an unexpected exception is kept, so its
                // type, inner exception and stack trace are lost.
                throw new DesktopConnectorException(ReturnCode.InternalError, ex.Message);
            }
        }
        #endregion
    }

}
