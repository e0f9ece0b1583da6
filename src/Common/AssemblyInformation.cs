/*
 * Holds product, company, version and build identification as compile-time string constants.
 */
namespace Autodesk.Belretec
{
    internal class AssemblyInformation
    {
        public const string BuildTag = "C3D_1516_20251121_0857";
        public const string Comments = "";
        public const string CompanyName = "Example Corp.";
        public const string ProductName = "Example Civil 3D";
        /// <summary>
        /// C# const values are copied into calling code at compile time, so code using them keeps
        /// the old value until it is recompiled.
        /// </summary>
        public const string ProductVersion = "13.8.1516.0";
        public const string LegalTrademarks = "";
        public const string CopyrightNotice = "©Example Corp. 1998-2025. All rights reserved.";
        public const string FileVersion = "13.8.1516.0";
    }
}
