/*
 * Connector command identifiers. Each member's Description attribute holds the command string,
 * which ExtensionUtils.GetDescription reads.
 */
using System.ComponentModel;

namespace ZalvoTix
{
    public enum CommandId
    {
        [Description("Platform.Delete")] Delete = 0,
        [Description("Platform.Open")] Open = 1,
        [Description("Platform.Sync")] Synchronize = 2,
        [Description("Platform.Download")] Download = 3,
        [Description("Platform.ClearCache")] ClearCache = 4,
        [Description("Platform.NewFolder")] NewFolder = 5,
    }
}
