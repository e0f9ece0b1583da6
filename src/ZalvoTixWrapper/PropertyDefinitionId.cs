/*
 * Property identifiers whose Description strings are the names sent in connector property queries.
 * GetLocalState and DocsDrive's getters pass them through GetDescription before each GetProperties
 * call.
 */
using System.ComponentModel;

namespace ZalvoTix
{
    public enum PropertyDefinitionId
    {
        [Description("Undefined")] Undefined = 0,
        [Description("ForgeHubId")] ForgeHubId = 1,
        [Description("ForgeProjectId")] ForgeProjectId = 2,
        [Description("ForgeParentId")] ForgeParentId = 3,
        [Description("ForgeItemId")] ForgeItemId = 4,
        [Description("ForgeVersionId")] ForgeVersionId = 5,
        [Description("ForgeVersionNumber")] ForgeVersionNumber = 6,
        [Description("Autodesk.DesktopConnector.Docs.CloudLastModifiedAt")] CloudLastModifiedAt = 7,
        [Description("DesktopConnector.Core.LocalState")] LocalState = 8,
        [Description("Autodesk.DesktopConnector.Docs.UpdatedBy")] UpdatedBy = 9
    }

}
