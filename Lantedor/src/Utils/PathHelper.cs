/*
 * Expands %Name% placeholders in a path string. A static table maps each placeholder to a
 * function; the static constructor builds it once, and BuildFullPath runs every entry over the
 * input with plain string replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Lantedor.Utils
{
    /// <summary>
    /// Path helper class that handles variables path 
    /// </summary>
    public static class PathHelper
    {
        #region Static members

        /// <summary>
        /// Values are functions rather than strings, so each folder is looked up at replacement
        /// time. %CurrentPath% therefore follows later changes to the working directory.
        /// </summary>
        private static readonly Dictionary<string, Func<string>> s_variables;
        
        static PathHelper()
        {
            s_variables = new Dictionary<string, Func<string>>
            {
                { "%CurrentPath%", () => Directory.GetCurrentDirectory() },
                { "%ExecPath%", () => Application.StartupPath }
            };

            // Enum members that share a value produce the same name twice. The ContainsKey check
            // stops that duplicate key from making Add throw, and it also keeps the two custom
            // entries above from being replaced.
            foreach (Environment.SpecialFolder folder in Enum.GetValues(typeof(Environment.SpecialFolder)))
            {
                string key = string.Format("%{0}%", folder.ToString());
                if (!s_variables.ContainsKey(key))
                {
                    s_variables.Add(key, () => Environment.GetFolderPath(folder));
                }
            }
        }

        #endregion
        
        /// <summary>
        /// From a given path replaces all known variables that correspondance with the current context
        /// </summary>
        /// <param name="path">The path where variables can be present</param>
        /// <returns>Replaced path / variables</returns>
        public static string BuildFullPath(string path)
        {
            string fullPath = path;
            // Null or empty input is returned unchanged. The '%' check skips the table scan for
            // paths with no placeholders.
            if (!string.IsNullOrEmpty(path) && path.Contains("%"))
            {
                foreach (KeyValuePair<string, Func<string>> variable in s_variables)
                {
                    // String.Replace is ordinal and case-sensitive, so "%execpath%" stays as it
                    // is. Unknown placeholders are left untouched.
                    fullPath = fullPath.Replace(variable.Key, variable.Value());
                }
            }

            return fullPath;
        }

    }
}
