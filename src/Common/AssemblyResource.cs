using System;
using System.IO;
using System.Reflection;

namespace GalmeZo.Common
{
    /// <summary>
    /// Reads text resources embedded in this assembly, e.g. the SQL script templates
    /// (GalmeZo.Database.ScriptTemplate.*.sql).
    /// </summary>
    public static class AssemblyResource
    {
        /// <summary>
        /// Returns the whole text of the embedded resource with the given manifest name.
        /// </summary>
        /// <param name="manifestResourceName">full manifest name, e.g. GalmeZo.Database.ScriptTemplate.Kill.sql</param>
        public static string Read(string manifestResourceName)
        {
            if (string.IsNullOrEmpty(manifestResourceName))
            {
                throw new ArgumentNullException(nameof(manifestResourceName));
            }

            Assembly assembly = typeof(AssemblyResource).Assembly;

            using (Stream stream = assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                {
                    throw new Exception("Resource '" + manifestResourceName + "' not found in assembly '" + assembly.GetName().Name + "'.");
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
