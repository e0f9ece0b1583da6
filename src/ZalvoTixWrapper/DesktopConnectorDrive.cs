/*
 * Wraps one Desktop Connector drive. Each instance operation takes a connection from the stored
 * factory, resolves local workspace paths to items, calls the connector and disposes the
 * connection. Static helpers find a drive by name or by local path, and they create a DocsDrive
 * when the drive's type string is the BIM360 description. Operations catch failures, log them
 * through LogError and return null, false, empty results or a ReturnCode instead. Logging keeps
 * one static flag, so in a consecutive run of not-running or not-installed errors only the first
 * writes a log entry.
 */
using Autodesk.Civil.Logging;
using Autodesk.DesktopConnector.API;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZalvoTix
{
    /// <summary>
    /// Factory for connections. Every instance operation invokes it once and disposes the result in
    /// a using block, so it must return a wrapper that the caller may own and dispose.
    /// </summary>
    public delegate DesktopConnectorApiWrapper DesktopConnectorWrapperDelegate();
    public class DesktopConnectorDrive
    {
        /// <summary>
        /// Connection factory for instance members only; the static helpers below construct
        /// DesktopConnectorApiWrapper directly.
        /// </summary>
        protected readonly DesktopConnectorWrapperDelegate getDesktopConnectorWrapper;

        /// <summary>
        /// Leaves DriveType as Undefined and _drive null, so the Drive getter looks the drive up by
        /// type on first access; DocsDrive sets DriveType in its constructors before any such
        /// access.
        /// </summary>
        public DesktopConnectorDrive(DesktopConnectorWrapperDelegate wrapperDelegate)
        {
            getDesktopConnectorWrapper = wrapperDelegate;
        }
        /// <summary>
        /// Uses a factory that makes a new wrapper per call and maps the drive's type string to
        /// DriveType through its Description. For example, "Autodesk.DataSourceType.Drive" gives
        /// DriveType.Drive, and an unrecognised string gives Undefined. The drive must not be null;
        /// CreateDriveInstance filters out null before calling this.
        /// </summary>
        public DesktopConnectorDrive(Drive drive)
        {
            getDesktopConnectorWrapper = () => { return new DesktopConnectorApiWrapper(); };
            DriveType = ExtensionUtils.Desc2DriveType(drive.DriveType);
            Drive = drive;
        }

        public static bool LogEnabled
        {
            protected get;
            set;
        }

        public DriveType DriveType
        {
            get;
            protected set;
        } = DriveType.Undefined;

        /// <summary>
        /// Cached drive; stays null until a lookup succeeds.
        /// </summary>
        protected Drive _drive = null;
        public Drive Drive
        {
            // Lazy lookup: while _drive is null, each read opens a connection and asks for the
            // drive of DriveType. A failed lookup is logged and leaves null, so the next read
            // tries again.
            get
            {
                if (_drive == null)
                {
                    using (var conn = getDesktopConnectorWrapper.Invoke())
                    {
                        try
                        {
                            _drive = conn.GetDrive(this.DriveType);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                    }
                }
                return _drive;
            }
            protected set => _drive = value;
        }

        /// <summary>
        /// Empty rather than null when no drive resolves, so callers can use string operations on
        /// it without null checks.
        /// </summary>
        public virtual string Name => Drive?.Name ?? string.Empty;

        /// <summary>
        /// Empty when no drive resolves; Contains then reports false for every path.
        /// </summary>
        public virtual string WorkspaceRoot => Drive?.WorkspaceLocation ?? string.Empty;

        /// <summary>
        /// Returns DocsDrive when the type string equals the BIM360 description
        /// "Autodesk.DataSourceType.BIMDocs" (compared case-sensitively), otherwise the base class.
        /// Null input gives null, which is also what the name and path lookups return when nothing
        /// matches.
        /// </summary>
        protected static DesktopConnectorDrive CreateDriveInstance(Drive drive)
        {
            if (drive == null)
                return null;

            if (drive.DriveType.Equals(ExtensionUtils.GetDescription(ZalvoTix.DriveType.BIM360)))
                return new DocsDrive(drive);
            else
                return new DesktopConnectorDrive(drive);

        }
        /// <summary>
        /// Returns the first drive whose name matches without regard to case. Returns null if none
        /// matches or if the lookup throws.
        /// </summary>
        public static DesktopConnectorDrive GetDriveByName(string driveName)
        {
            using (var conn = new DesktopConnectorApiWrapper())
            {
                DesktopConnectorDrive drive = null;
                try
                {
                    drive = CreateDriveInstance(conn.GetDrives().FirstOrDefault(m => string.Equals(driveName, m.Name, StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return drive;
            }
        }

        /// <summary>
        /// Enumerate all Desktop Connector drives and find 1st one whose workspace location matches given file path
        /// And file path is case insensitive. Eg. "c:" is considered as same as "C:"
        /// </summary>
        /// <param name="filePath">Local full path of the file</param>
        /// <returns></returns>
        public static DesktopConnectorDrive GetDriveByLocalPath(string filePath)
        {
            using (var conn = new DesktopConnectorApiWrapper())
            {
                DesktopConnectorDrive drive = null;
                try
                {
                    // Both sides are lower-cased with the invariant culture and then compared
                    // ordinally as a prefix, so "c:\Work\a.txt" matches a workspace at "C:\Work".
                    // The first drive in enumeration order wins.
                    drive = CreateDriveInstance(conn.GetDrives().FirstOrDefault(m =>
                      filePath.ToLower(CultureInfo.InvariantCulture).StartsWith(
                          m.WorkspaceLocation.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                          );

                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return drive;
            }
        }

        /// <summary>
        /// Tells if the given rooted file path is in a Desktop Connector workspace
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsFileInDrives(string filePath)
        {
            var ret = false;
            try
            {
                // Relative paths skip the connector call and return false.
                if (Path.IsPathRooted(filePath))
                {
                    IDictionary<string, bool> fileLocations = DesktopConnectorApiWrapper.AreFilesInWorkspace(new string[] { filePath });
                    // Indexed by the exact input string. If the returned dictionary lacks that
                    // key, the indexer throws KeyNotFoundException, which is logged, and the
                    // method returns false.
                    ret = fileLocations[filePath];
                }

            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return ret;
        }
        /// <summary>
        /// Returns Success when the availability call returns normally. A DesktopConnectorException
        /// supplies its own code; any other exception maps to InternalError.
        /// </summary>
        public virtual ReturnCode GetAvailability()
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                //call GetAvailability here to make sure Desktop Connector is running
                var ret = ReturnCode.Success;
                try
                {
                    conn.GetAvailability();
                }
                catch (DesktopConnectorException dce)
                {
                    ret = dce.Code;
                    LogError(dce);
                }
                catch (Exception ex)
                {
                    ret = ReturnCode.InternalError;
                    LogError(ex);
                }
                return ret;

            }
        }


        /// <summary>
        /// Returns an empty string when the version call fails.
        /// </summary>
        public virtual string GetVersion()
        {
            string version = string.Empty;
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                try
                {
                    version = conn.GetVersion();
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return version;
            }
        }

        /// <summary>
        /// Uses the same invariant-lowercase, ordinal prefix test as GetDriveByLocalPath, but
        /// against this drive's root. Reading WorkspaceRoot may trigger the lazy Drive lookup, and
        /// a null filePath throws inside the try, so the result is false.
        /// </summary>
        public virtual bool Contains(string filePath)
        {
            var ret = false;
            try
            {
                ret = !string.IsNullOrEmpty(WorkspaceRoot) &&
                    filePath.ToLower(CultureInfo.InvariantCulture).StartsWith(WorkspaceRoot.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return ret;
        }
        /// <summary>
        /// Returns null when the path does not resolve to an item or when any step throws.
        /// </summary>
        public virtual FileLockStatus GetFileLockStatus(string filePath)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                FileLockStatus ret = null;
                try
                {
                    var item = GetFileItemByPath(conn, filePath);
                    if (item != null)
                    {
                        ret = GetFileLockStatus(conn, item.Id);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return ret;
            }
        }
        /// <summary>
        /// The caller owns the wrapper, and exceptions propagate to the caller's catch block.
        /// </summary>
        protected virtual FileLockStatus GetFileLockStatus(DesktopConnectorApiWrapper wrapper, ItemId itemId)
        {
            var ls = wrapper.GetLockStatus(itemId);
            return new FileLockStatus(ls);
        }
        /// <summary>
        /// Get FileItem by a local full path
        /// </summary>
        /// <param name="localFullPath"></param>
        /// <returns></returns>
        public virtual FileItem GetFileItemByPath(string localFullPath)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                FileItem ret = null;
                try
                {
                    ret = GetFileItemByPath(conn, localFullPath);

                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return ret;
            }
        }
        /// <summary>
        /// Get FileItem by a local full path
        /// </summary>
        /// <param name="localFullPath"></param>
        /// <returns></returns>
        protected virtual FileItem GetFileItemByPath(DesktopConnectorApiWrapper wrapper, string localFullPath)
        {

            FileItem ret = null;
            // Takes the first result whose Result is Success and skips failed lookups. If every
            // result failed or none came back, the result is null.
            foreach (var item in wrapper.GetItemsByWorkspacePaths(new string[] { localFullPath }))
            {
                if (item.Result == Result.Success)
                {
                    ret = new FileItem(item.Item);
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Get FileItems by local full paths
        /// </summary>
        /// <param name="localFullPaths"></param>
        /// <returns></returns>
        public virtual List<KeyValuePair<FileItem, bool>> GetFileItemsByPaths(List<string> localFullPaths)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                List<KeyValuePair<FileItem, bool>> ret = null;
                try
                {
                    // Returns null, not an empty list, when the lookup throws.
                    ret = GetFileItemsByPaths(conn, localFullPaths);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return ret;
            }
        }
        protected virtual List<KeyValuePair<FileItem, bool>> GetFileItemsByPaths(DesktopConnectorApiWrapper wrapper, List<string> localFullPaths)
        {

            List<KeyValuePair<FileItem, bool>> ret = new List<KeyValuePair<FileItem, bool>>();
            // Produces one pair per result, in the order the wrapper returns them. The bool is
            // true only for Success results.
            foreach (var item in wrapper.GetItemsByWorkspacePaths(localFullPaths))
            {
                ret.Add(new KeyValuePair<FileItem, bool>(new FileItem(item?.Item), item.Result == Result.Success));
            }
            return ret;
        }
        /// <summary>
        /// Recursively walks toward the root until an existing item is found, then creates each
        /// missing level on the way back down. Example: for "W:\P\A\B" where only "W:\P" exists, it
        /// resolves P, creates A under P, then B under A. If the recursive call returns null,
        /// nothing is created at that level and null is returned.
        /// </summary>
        protected virtual FileItem GetOrCreateFolder(DesktopConnectorApiWrapper wrapper, string folderPath)
        {
            var parentFolder = GetFileItemByPath(wrapper, folderPath);
            if (parentFolder == null)
            {
                var parentItem = GetOrCreateFolder(wrapper, Path.GetDirectoryName(folderPath));
                if (parentItem != null)
                {
                    parentFolder = wrapper.GetOrCreateFolder(parentItem.Id, Path.GetFileName(folderPath));
                }
            }
            return parentFolder;
        }
        public virtual bool CreateFolder(string folderPath)
        {

            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                bool ret = false;
                try
                {
                    // Paths outside this drive's workspace are rejected without a connector call.
                    if (Contains(folderPath))
                    {
                        // True when the folder already existed or was created.
                        ret = GetOrCreateFolder(conn, folderPath) != null;
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return ret;
            }
        }

        /// <summary>
        /// Delete a file/folder from BIM360
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public virtual ReturnCode DeleteFile(string filePath)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                // None stays when the path does not resolve, which separates "not found" from a
                // refused delete (FailToDeleteFile).
                var ret = ReturnCode.None;
                try
                {
                    var item = GetFileItemByPath(conn, filePath);
                    if (item != null)
                    {
                        ret = conn.DeleteItem(item.Id) ? ReturnCode.Success : ReturnCode.FailToDeleteFile;
                    }
                }
                catch (DesktopConnectorException dce)
                {
                    ret = dce.Code;
                    LogError(dce);
                }
                catch (Exception ex)
                {
                    ret = ReturnCode.InternalError;
                    LogError(ex);
                }
                return ret;
            }
        }

        public virtual List<FileItem> GetFolderContent(string folder)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                List<FileItem> ret = null;
                try
                {
                    var item = GetFileItemByPath(conn, folder);
                    if (item != null)
                    {
                        // Calls the FileItem overload, which opens a second connection while this
                        // one is still open.
                        ret = GetFolderContent(item);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns null rather than an empty list on any failure, including a null item, whose Id
        /// access throws inside the try.
        /// </summary>
        public virtual List<FileItem> GetFolderContent(FileItem item)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                List<FileItem> ret = null;
                {
                    try
                    {
                        ret = conn.GetFolderContents(item.Id).Select(s => new FileItem(s)).ToList();
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
                return ret;
            }
        }

        public virtual LocalState GetLocalState(string itemPath)
        {
            // Maps the LocalState property's text values to enum members. The dictionary uses the
            // default case-sensitive comparer, so "stale" would not match "Stale".
            var propertyToTrans = new Dictionary<string, LocalState>()
            {
                { "Stale",LocalState.eStale},
                { "Not cached",LocalState.eNotCached},
                { "New",LocalState.eNew},
                { "Modified",LocalState.eModified},
                { "Cached",LocalState.eCached},
                { "Error",LocalState.eError},
                { "Conflict",LocalState.eConflict},
            };
            // Returned when the item does not resolve, no property matches, the value is unmapped
            // or a call throws. eNonNewFolder is never produced by this method.
            LocalState ret = LocalState.eNotApplicable;
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                try
                {
                    var item = GetFileItemByPath(conn, itemPath);
                    if (item != null)
                    {
                        // Requests only the LocalState property and keeps the first value whose
                        // RelativePath equals the item's, ignoring case.
                        var prop = conn.GetProperties(new ItemId[] { item.Id },
                            new string[] { PropertyDefinitionId.LocalState.GetDescription() }
                            )
                        .FirstOrDefault(s => s.RelativePath.Equals(item.RelativePath, StringComparison.OrdinalIgnoreCase));
                        if (prop != null)
                        {
                            // Example: a value of "Not cached" maps to eNotCached.
                            var propertyValue = prop.Value.ToString();
                            if (propertyToTrans.ContainsKey(propertyValue))
                            {
                                ret = propertyToTrans[propertyValue];
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
            return ret;
        }

        /// <summary>
        /// Shared by all instances. It becomes true after a suppressible error and stays true until
        /// a DesktopConnectorException with any other code arrives.
        /// </summary>
        private static bool desktopConnectorLogMessageSuppressed;

        /// <summary>
        /// This method prevents of logging DC error message until desktop
        /// connector will be updated or exception will be change to another type
        /// The method does not call desktop connector.
        /// </summary>
        private static bool needSuppressLogMessage(Exception ex)
        {

            // Only the not-running and not-installed connector codes are suppressed. The first one
            // in a run writes a single notice, and later ones write nothing. Any other connector
            // code resets the flag, so the next suppressible error writes its notice again.
            // Exceptions that are not DesktopConnectorException leave the flag unchanged.
            if (ex is DesktopConnectorException dce)
            {
                var isSuppress = false;
                string suppressMessage = null;
                switch (dce.Code)
                {
                    case ReturnCode.DesktopConnectorNotRunningError:
                        isSuppress = true;
                        suppressMessage = "Suppress Log Message for DecktopConnector is not running";
                        break;
                    case ReturnCode.DesktopConnectorNotInstalledError:
                        isSuppress = true;
                        suppressMessage = "Suppress Log Message for DecktopConnector is not installed";
                        break;

                }
                if (!desktopConnectorLogMessageSuppressed && isSuppress)
                {
                    LogErrorImpl(suppressMessage);
                }
                desktopConnectorLogMessageSuppressed = isSuppress;
                return isSuppress;
            }
            return false;

        }

        /// <summary>
        /// Swallows any exception raised while checking or writing, so the catch blocks that call
        /// it do not themselves throw.
        /// </summary>
        protected static void LogError(Exception ex)
        {
            try
            {
                if (needSuppressLogMessage(ex))
                    return;
                LogErrorImpl(ex.Message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a new FileLogger on the path from FileLogger.GetLogFile for every message and
        /// writes the message as an error entry.
        /// </summary>
        private static void LogErrorImpl(string message)
        {
            // Log to C3D zalvotix.log file
            var fileLogger = new FileLogger(FileLogger.GetLogFile());
            fileLogger.Log(Autodesk.Civil.Logging.FileLogger.LogType.eError, message);
        }

        /// <summary>
        /// Resolves parentFolder once, then adds each listed file that exists on disk. Files the
        /// connector accepts go to addInDrive and refused ones to notInDrive; files missing locally
        /// appear in neither list. If the parent does not resolve, both lists are empty. An
        /// exception in the middle of the loop keeps the entries gathered so far.
        /// </summary>
        public virtual (List<string> addInDrive, List<string> notInDrive) AddFile(string parentFolder, List<string> fullPathsOfFilesToAdd)
        {
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                List<string> addInDrive = new List<string>();
                List<string> notInDrive = new List<string>();
                try
                {
                    var item = GetFileItemByPath(conn, parentFolder);
                    if (item != null && item.Item != null && item.Item.Id != null)
                    {
                        foreach (var filePath in fullPathsOfFilesToAdd)
                        {
                            if (File.Exists(filePath))
                            {
                                if (conn.AddFile(item.Item.Id, filePath))
                                    addInDrive.Add(filePath);
                                else
                                    notInDrive.Add(filePath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return (addInDrive, notInDrive);
            }
        }

        /// <summary>
        /// Thrown by DocsDrive.GetPropertyValue when a path does not resolve to an item, and caught
        /// and logged there.
        /// </summary>
        [Serializable]
        public class InvalidPathException : Exception
        {
            public InvalidPathException() { }
        }

        [Serializable]
        public class InvalidLockStatusException : Exception
        {
            public InvalidLockStatusException() { }
        }
        public enum LockFileResult
        {
            None,
            Success,
            LockByMe,
            LockByOthers,
            Fail,
            Error
        };
    }
}
