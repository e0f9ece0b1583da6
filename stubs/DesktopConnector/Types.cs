// Stand-in for Autodesk's Desktop Connector API, which can't be had here: the types that the
// ZalvoTix wrapper and drive classes use, with only the members that they call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesktopConnector.API
{
    /// <summary>
    /// A drive that Desktop Connector maps onto a local workspace folder
    /// </summary>
    public class Drive
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DriveType { get; set; }
        public string WorkspaceLocation { get; set; }
    }

    /// <summary>
    /// The id from which the service finds an item again: its drive and relative path
    /// </summary>
    public class ItemId
    {
        internal ItemId(Guid driveId, string relativePath)
        {
            DriveId = driveId;
            RelativePath = relativePath;
        }

        internal Guid DriveId { get; }
        internal string RelativePath { get; }
    }

    /// <summary>
    /// A file or folder in the workspace, in the cloud, or in both
    /// </summary>
    public class Item
    {
        public ItemId Id { get; internal set; }
        public string Name { get; internal set; }
        public bool IsFolder { get; internal set; }
        public bool IsOnServer { get; internal set; }
        public string RelativePath { get; internal set; }
        public string WorkspacePath { get; internal set; }
        public DateTime LastModifiedDate { get; internal set; }
        internal Drive Drive { get; set; }
    }

    public enum Result
    {
        Success,
        Failed
    }

    /// <summary>
    /// The item found for a path or an id, or a failing result and no item
    /// </summary>
    public class ItemResult
    {
        internal ItemResult(Item item)
        {
            Item = item;
            Result = item == null ? Result.Failed : Result.Success;
        }

        public Result Result { get; }
        public Item Item { get; }
    }

    public class WorkspacePathToItemResult : ItemResult
    {
        internal WorkspacePathToItemResult(Item item) : base(item) { }
    }

    public class ItemToPermanentIdResult
    {
        public Result Result { get; internal set; }
        public string PermanentId { get; internal set; }
    }

    public class PropertyDefinition
    {
        public string Id { get; internal set; }
    }

    public class PropertyValue
    {
        public string RelativePath { get; internal set; }
        public object Value { get; internal set; }
    }

    public class PropertiesResponse
    {
        public IEnumerable<PropertyValue> Values { get; internal set; }
    }

    /// <summary>
    /// Same members, in the same order, as ZalvoTix.FileLockState, which is cast from it
    /// </summary>
    public enum LockState
    {
        LockingNotSupported,
        Unknown,
        NotLocked,
        LockedByMe,
        LockedByOther
    }

    public enum FeatureAvailability
    {
        Available,
        NotAvailable
    }

    public class LockStatus
    {
        public LockState State { get; internal set; }
        public string LockOwner { get; internal set; }
        public DateTime LockTime { get; internal set; }
        public FeatureAvailability CanLock { get; internal set; }
    }

    public class LockStatusResponse
    {
        public IEnumerable<LockStatus> Status { get; internal set; }
    }

    public enum LockResult
    {
        LockHeld,
        NotLocked,
        LockedByOther,
        LockingNotSupported
    }

    public class LockResponse
    {
        public LockResult Result { get; internal set; }
    }

    /// <summary>
    /// The outcome of a call that acts on items
    /// </summary>
    public class OperationResponse
    {
        public bool IsSuccess { get; internal set; }
    }

    /// <summary>
    /// The items that a command acts on
    /// </summary>
    public class CommandContext
    {
        public CommandContext(IEnumerable<ItemId> itemIds)
        {
            ItemIds = itemIds.ToList();
        }

        internal List<ItemId> ItemIds { get; }
    }

    public class Command
    {
        public string Id { get; internal set; }
    }

    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    public class DesktopConnectorNotInstalledException : Exception { }

    public class DesktopConnectorNotRunningException : Exception { }

    public class DesktopConnectorForcedUpdateException : Exception { }

    public class DesktopConnectorRequiresUpdateException : Exception { }

    public class DesktopConnectorApiRequiresUpdateException : Exception { }
}
