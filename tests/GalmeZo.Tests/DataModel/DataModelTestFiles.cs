/*
 * Gives each test its own writable copy of Data/DataModel/wd in a uniquely named temp folder. It
 * also supplies paths to the package, its model files and a T-SQL parse helper, and Dispose
 * deletes the copy. Every path is built from WorkingDirectory, so tests never touch the shared
 * data beside the test assembly.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace GalmeZo.Tests.DataModel
{
    /// <summary>
    /// A copy of the test working directory (packages.json, package Demo.Core with the models
    /// Customer and Country, one stored procedure) in a temp folder.
    /// </summary>
    internal sealed class DataModelTestFiles : IDisposable
    {
        /// <summary>
        /// This is the test data folder beside the test assembly. The 'wd' subfolder is the source
        /// of every copy, and other data files such as Broken.xml are read from it in place.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(AppContext.BaseDirectory, "Data", "DataModel");

        public DataModelTestFiles()
        {
            // The GUID in "N" format has no hyphens, and each instance gets its own folder, so
            // tests that run at the same time do not collide.
            WorkingDirectory = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.DataModel." + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Path.Combine(DataDirectory, "wd"), "*", SearchOption.AllDirectories))
            {
                // Each file's path relative to the source 'wd' folder is rebuilt under
                // WorkingDirectory, so the subfolder layout is kept.
                string target = Path.Combine(WorkingDirectory, Path.GetRelativePath(Path.Combine(DataDirectory, "wd"), file));
                // File.Copy does not create missing folders, so the target's parent folder is
                // created first.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string WorkingDirectory { get; }

        public string PackageDirectory => Path.Combine(WorkingDirectory, "Database", "Demo.Core");

        public string ModelFile(string strName) => Path.Combine(PackageDirectory, "Data", "Model", strName + ".xml");

        /// <summary>
        /// A new array is built on each call, with Customer before Country.
        /// </summary>
        public string[] ModelFiles => new[] { ModelFile("Customer"), ModelFile("Country") };

        /// <summary>
        /// Parses T-SQL (batches split at GO) and returns the parse errors.
        /// </summary>
        public static string[] ParseErrors(string strScript, out TSqlFragment fragment)
        {
            // The constructor argument turns QUOTED_IDENTIFIER on for the parse.
            var parser = new TSql160Parser(true);
            using (var reader = new StringReader(strScript))
            {
                fragment = parser.Parse(reader, out var errors);
                // Each error becomes "line: message". A script that parses gives an empty array,
                // and the parsed fragment is returned through the out parameter.
                return errors.Select(e => $"{e.Line}: {e.Message}").ToArray();
            }
        }

        public void Dispose()
        {
            // The Exists check keeps Dispose from throwing when the folder is already gone.
            if (Directory.Exists(WorkingDirectory))
                Directory.Delete(WorkingDirectory, true);
        }
    }
}
