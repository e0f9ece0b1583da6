using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoTix.Tests
{
    /// <summary>
    /// A fresh Desktop Connector home in a temp folder: a Docs drive "Docs" and a plain drive "Personal"
    /// </summary>
    internal sealed class HomeFolder : IDisposable
    {
        public HomeFolder()
        {
            // Each instance gets its own temp folder, so no test sees another test's files.
            Root = Directory.CreateTempSubdirectory("zalvotix").FullName;
            // Fresh ids on every run. WorkspaceLocation is relative to Root, and the DriveType
            // string marks which drive is a Docs drive.
            File.WriteAllText(Path.Combine(Root, "drives.json"), "[" +
                "{\"Id\":\"" + Guid.NewGuid() + "\",\"Name\":\"Docs\",\"DriveType\":\"Autodesk.DataSourceType.BIMDocs\",\"WorkspaceLocation\":\"Docs\"}," +
                "{\"Id\":\"" + Guid.NewGuid() + "\",\"Name\":\"Personal\",\"DriveType\":\"Autodesk.DataSourceType.Drive\",\"WorkspaceLocation\":\"Personal\"}]");
            Directory.CreateDirectory(Path.Combine(Root, "Docs"));
            Directory.CreateDirectory(Path.Combine(Root, "Personal"));
            // Only the Docs drive gets a cloud side, under cloud/Docs.
            Directory.CreateDirectory(Path.Combine(Root, "cloud", "Docs"));
            // The variable is process-wide, which is why the assembly turns off test
            // parallelization.
            Environment.SetEnvironmentVariable("DESKTOP_CONNECTOR_HOME", Root);
        }

        public string Root { get; }

        /// <summary>
        /// The full path of a file in the Docs workspace, written with the content when one is given
        /// </summary>
        public string Local(string relativePath, string content = null)
        {
            // With null content nothing is created, so tests can name files that do not exist.
            return Write(Path.Combine(Root, "Docs", relativePath), content);
        }

        /// <summary>
        /// The full path of a file in the Docs drive's cloud, written with the content when one is given
        /// </summary>
        public string Cloud(string relativePath, string content = null)
        {
            return Write(Path.Combine(Root, "cloud", "Docs", relativePath), content);
        }

        /// <summary>
        /// Sets the file's last write time that many minutes from now
        /// </summary>
        public static string Touch(string path, int minutes)
        {
            // Negative minutes move the time into the past. For example, local +1 and cloud +2
            // makes the cloud copy the newer one.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(minutes));
            return path;
        }

        private static string Write(string path, string content)
        {
            if (content != null)
            {
                // Creates the parent folders so nested paths such as "Hub/a.dwg" can be written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
            }
            return path;
        }

        public void Dispose()
        {
            // Cleared before the delete, so the variable is reset even if the delete throws.
            Environment.SetEnvironmentVariable("DESKTOP_CONNECTOR_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
