/*
 * Drive kinds. Desc2DriveType matches their Description strings exactly, and an unmatched string
 * maps to Undefined.
 */
using System.ComponentModel;

namespace ZalvoTix
{
    public enum DriveType
    {
        [Description("Undefined")] Undefined = 0,
        [Description("Autodesk.DataSourceType.BIMDocs")] BIM360 = 1,
        [Description("Autodesk.DataSourceType.BIMTeam")] BIMTeam = 2,
        [Description("Autodesk.DataSourceType.Drive")] Drive = 3,
        [Description("Autodesk.DataSourceType.Fusion")] Fusion = 4
    }

}
