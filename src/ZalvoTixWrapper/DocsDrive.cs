using Autodesk.DesktopConnector.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ZalvoTix
{
    /// <summary>
    /// A drive of BIM360 type that adds lookups of cloud properties per file.
    /// </summary>
    public class DocsDrive : DesktopConnectorDrive
    {
        public DocsDrive() : base(() => { return new DesktopConnectorApiWrapper(); })
        {
            DriveType = DriveType.BIM360;
        }
        /// <summary>
        /// DriveType is taken from the drive's type string by the base constructor.
        /// </summary>
        public DocsDrive(Drive drive) : base(drive)
        { }
        public DocsDrive(DesktopConnectorWrapperDelegate wrapperDelegate) : base(wrapperDelegate)
        {
            DriveType = DriveType.BIM360;
        }


        List<PropertyDefinition> _propertyDefs;
        /// <summary>
        /// Cached after the first successful load. A failed load leaves null and is retried on the
        /// next access. It always opens a new wrapper rather than using the delegate.
        /// </summary>
        protected List<PropertyDefinition> PropertyDefinitions
        {
            get
            {
                if (_propertyDefs == null)
                {
                    using (var conn = new DesktopConnectorApiWrapper())
                    {
                        try
                        {
                            _propertyDefs = conn.GetPropertyDefinitions(DriveType);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                    }
                }
                return _propertyDefs;
            }
        }

        /// <summary>
        /// Empty when the file is outside the drives or the property is missing.
        /// </summary>
        public virtual string GetHubId(string filePath)
        {
            string val = GetPropertyValue<string>(filePath, PropertyDefinitionId.ForgeHubId.GetDescription());

            return val ?? string.Empty;
        }
        public virtual string GetProjectId(string filePath)
        {
            string val = GetPropertyValue<string>(filePath, PropertyDefinitionId.ForgeProjectId.GetDescription());

            return val ?? string.Empty;
        }
        public virtual string GetForgeItemId(string filePath)
        {
            string val = GetPropertyValue<string>(filePath, PropertyDefinitionId.ForgeItemId.GetDescription());
            return val ?? string.Empty;
        }


        public virtual DateTime? GetLastModifiedTime(string filePath)
        {
            FileItem fileItem = GetFileItemByPath(filePath);
            if (fileItem == null || fileItem.Item == null)
                return null;
            // DesktopConnector API returns time stampe in local time
            return fileItem.Item.LastModifiedDate;
        }

        public virtual DateTime? GetCloudLastModifiedTime(string filePath)
        {
            // This value is in UTC
            DateTime val = GetPropertyValue<DateTime>(filePath, PropertyDefinitionId.CloudLastModifiedAt.GetDescription());
            // default(DateTime) is taken to mean "no value".
            if (val == default(DateTime))
            {
                return null;
            }
            // Property Api returns UTC
            return val;
        }

        public virtual string GetUpdatedBy(string filePath)
        {
            string val = GetPropertyValue<string>(filePath, PropertyDefinitionId.UpdatedBy.GetDescription());
            return val ?? string.Empty;
        }

        /// <summary>
        /// Returns default(T) without opening a wrapper when the path is not in a workspace. A
        /// value of another type fails the cast at the end, is logged, and gives default(T).
        /// </summary>
        protected T GetPropertyValue<T>(string filePath, string propertyName)
        {
            if (!IsFileInDrives(filePath))
                return default(T);
            var ret = default(T);
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                try
                {
                    //BIM360 property requires itemId, which has to be a file. So we have to grab either the file or its parent folder
                    //By checking if "isOnServer", we can determine if this item is on server folder, in case of uploaded or downloaded local file
                    var item = GetFileItemByPath(conn, filePath);
                    if (item == null)
                    {
                        // Caught below, logged, and turned into default(T).
                        throw new InvalidPathException();
                    }

                    // An existing file starts the walk from its folder. Any other path starts from
                    // itself.
                    var path = string.Empty;
                    if (File.Exists(filePath))
                    {
                        path = Path.GetDirectoryName(filePath);
                    }
                    else
                    {
                        path = filePath;
                    }
                    // Note: A folder could contain none isOnServer sub folder, e.g. "new folder". In that case,
                    //file path will be nether isOnServer nor exist
                    //So we will traverse the folder path until found one isOnServer folder
                    FileItem parentHubItem = GetFileItemByPath(conn, Path.GetDirectoryName(path));
                    // Climbs one level per pass. An ancestor that does not resolve, or reaching a
                    // root, throws inside the try and gives default(T).
                    while (!parentHubItem.IsOnServer)
                    {
                        DirectoryInfo info = new DirectoryInfo(path);
                        path = info.Parent.FullName;
                        parentHubItem = GetFileItemByPath(conn, Path.GetDirectoryName(path));
                    }
                    // Only the first returned value is used.
                    PropertyValue property = conn.GetProperties(new ItemId[] { item.Item.Id }, new string[] { propertyName }).FirstOrDefault();
                    ret = property != null ? (T)property.Value : default(T);

                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
            return ret;
        }

        /// <summary>
        /// Disabled in latest DesktopConnector API(bug)
        /// Permanent id is actually what we need. PermanentIds are unique alphanumeric strings that can be persisted in files that are passed between
        /// users or systems and can be reused at a later time to unambiguously identify and manipulate a single Item
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public virtual string GetPermanentId(string filePath)
        {
            // Returns the first permanent id found for a successful item, and empty otherwise.
            if (!IsFileInDrives(filePath))
                return string.Empty;

            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                try
                {
                    var items = conn.GetItemsByWorkspacePaths(new string[] { filePath });
                    foreach (var item in items.Where(item => item.Result == Result.Success))
                    {
                        var permanentIds = conn.ItemIdsToPermanentIds(new ItemId[] { item.Item.Id });
                        if (permanentIds.Count() > 0)
                        {
                            return permanentIds.First();
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// PermanentIdToItem returns null by latest API due to a bug. The method should start to work once it is fix
        /// </summary>
        /// <param name="permanentId"></param>
        /// <returns></returns>
        public virtual string GetWorkspacePath(string permanentId)
        {
            // Null when no item is returned, and empty on an exception. Callers may get either.
            using (var conn = getDesktopConnectorWrapper.Invoke())
            {
                try
                {

                    return conn.PermanentIdToItem(permanentId)?.WorkspacePath;
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                return string.Empty;
            }
        }
    }
}
