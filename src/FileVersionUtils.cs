using System;
using System.Diagnostics;
using Util.SybeVo.Utils;

namespace Util.SybeVo
{
    /// <summary>
    /// Utility class for file version handling.
    /// </summary>
    public static class FileVersionUtils
    {
        /// <summary>
        /// Gets file version number (based on file version).
        /// If an exception is thrown, return version "0".
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <returns>File version.</returns>
        public static Version GetVersionFromFile(string filePath)
        {
            try
            {
                // get file version
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);

                // check if file version is formatted as ideal formatting ("x.x.x.x") based on .NET Assembly Version normal notation; if it's not, then replace the space(s) and comma(s)
                return new Version(versionInfo.FileVersion.Replace(" ", "").Replace(",", "."));
            }
            catch (Exception ex)
            {
                LoggerUtils.LogError($"Failed to get file version for {filePath}, fallback to default version value \"0\"", ex);
                return new Version();
            }
        }
    }
}
