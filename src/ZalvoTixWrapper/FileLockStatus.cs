/*
 * Wraps a connector LockStatus. LockState casts the connector's state by numeric value, so each
 * FileLockState member corresponds to the LockState member with the same underlying number. Every
 * property dereferences LockStatus, which is null after the parameterless constructor.
 */
using Autodesk.DesktopConnector.API;
using System;

namespace ZalvoTix
{
    public enum FileLockState
    {
        LockingNotSupported,
        Unknown,
        NotLocked,
        LockedByMe,
        LockedByOther
    }

    public class FileLockStatus
    {
        public FileLockStatus() { }
        public FileLockStatus(LockStatus lockStatus)
        {
            LockStatus = lockStatus;
        }

        public LockStatus LockStatus { get; private set; }

        public virtual LockState State => LockStatus.State;

        public virtual FileLockState LockState => (FileLockState)LockStatus.State;

        public virtual string LockOwner => LockStatus.LockOwner;

        public virtual DateTime LockTime => LockStatus.LockTime;

        public virtual FeatureAvailability CanLock => LockStatus.CanLock;
    }
}
