/*
 * Takes one path argument, makes it absolute, finds the Desktop Connector drive that holds it, and
 * prints drive details, item details and, for Docs drives, the cloud identifiers. It returns 1 at
 * the first missing piece (wrong argument count, no drive, no item), and otherwise returns 0 after
 * printing everything, listing the item's children when it is a folder.
 */
using System;
using System.IO;
using ZalvoTix;

namespace ZalvoTixExample
{
    /// <summary>
    /// Finds the Desktop Connector drive of a local path and prints what it knows of the path
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: ZalvoTixExample <local path>");
                return 1;
            }
            // A relative argument is resolved against the current working directory before any
            // drive lookup.
            var path = Path.GetFullPath(args[0]);
            Console.WriteLine("In a drive: " + DesktopConnectorDrive.IsFileInDrives(path));
            var drive = DesktopConnectorDrive.GetDriveByLocalPath(path);
            if (drive == null)
            {
                Console.WriteLine("No drive holds " + path);
                return 1;
            }
            Console.WriteLine("Availability: " + drive.GetAvailability());
            Console.WriteLine("Version: " + drive.GetVersion());
            Console.WriteLine("Drive: " + drive.Name);
            Console.WriteLine("Workspace root: " + drive.WorkspaceRoot);
            var item = drive.GetFileItemByPath(path);
            if (item == null)
            {
                Console.WriteLine("No item at " + path);
                return 1;
            }
            Console.WriteLine(string.Format("Item: {0}, {1}, {2}", item.Name, item.IsFolder ? "folder" : "file", item.IsOnServer ? "on server" : "not on server"));
            Console.WriteLine("Local state: " + drive.GetLocalState(path));
            // The null-conditional prints an empty lock state when no lock status comes back,
            // instead of throwing.
            Console.WriteLine("Lock status: " + drive.GetFileLockStatus(path)?.LockState);
            // Only a DocsDrive offers hub, project and item identifiers, so other drive kinds skip
            // this block.
            var docs = drive as DocsDrive;
            if (docs != null)
            {
                Console.WriteLine("Hub id: " + docs.GetHubId(path));
                Console.WriteLine("Project id: " + docs.GetProjectId(path));
                Console.WriteLine("Item id: " + docs.GetForgeItemId(path));
                Console.WriteLine("Updated by: " + docs.GetUpdatedBy(path));
                Console.WriteLine("Cloud last modified (UTC): " + docs.GetCloudLastModifiedTime(path));
                Console.WriteLine("Permanent id: " + docs.GetPermanentId(path));
            }
            if (item.IsFolder)
            {
                foreach (var child in drive.GetFolderContent(item))
                {
                    // Subfolders get a trailing slash, so a child folder named Plans prints as "
                    // Plans/".
                    Console.WriteLine("  " + child.Name + (child.IsFolder ? "/" : string.Empty));
                }
            }
            return 0;
        }
    }
}
