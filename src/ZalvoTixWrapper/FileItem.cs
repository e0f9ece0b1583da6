/*
 * Thin wrapper over a connector Item. Each derived property reads through Item, so an instance
 * built with the parameterless constructor throws NullReferenceException on access.
 */
using Autodesk.DesktopConnector.API;

namespace ZalvoTix
{
    public class FileItem
    {
        public FileItem() { }
        public FileItem(Item item)
        {
            Item = item;
        }

        public Item Item { get; private set; }
        public virtual string Name => Item.Name;

        public virtual ItemId Id => Item.Id;

        public virtual bool IsOnServer => Item.IsOnServer;

        public virtual bool IsFolder => Item.IsFolder;

        public virtual string RelativePath => Item.RelativePath;

        public virtual string WorkspacePath => Item.WorkspacePath;
    }
}
