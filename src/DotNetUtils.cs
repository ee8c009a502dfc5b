using System;
using System.Diagnostics;
using Microsoft.Win32;
using Util.SybeVo.Utils;

namespace Util.SybeVo
{
    /// <summary>
    /// Utility class for .NET Framework.
    /// </summary>
    public static class DotNetUtils
    {
        /// <summary>
        /// Windows registry subkey. 
        /// </summary>
        private static string _subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        /// <summary>
        /// Check .NET Framework version.
        /// </summary>
        /// <param name="versionReleaseKey">Read .NET Framework version from Windows registry using this key.</param>
        /// <returns>Boolean element indicator if .NET Framework version is met with the input key.</returns>
        public static bool CheckDotNetVersion(int versionReleaseKey)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(_subkey))
            {
                if (registryKey != null)
                {
                    if (registryKey.GetValue("Release") != null)
                    {
                        // The cast assumes Release is a DWORD. Any larger release key also passes,
                        // for example 533320 >= 528040.
                        return (int)registryKey.GetValue("Release") >= versionReleaseKey;
                    }
                }
            }

            // A missing key or a missing Release value means no 4.5-or-later runtime is found, so
            // the installer runs.
            return false;
        }

        /// <summary>
        /// Runs .NET Framework installer at specified path blindly.
        /// </summary>
        /// <param name="installerPath">Path to .NET Framework installer.</param>
        public static bool RunDotNetInstaller(string installerPath)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = true;
                    // With ShellExecute, "runas" asks for elevation, and declining the prompt
                    // throws, which this method reports as false.
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.FileName = installerPath;
                    process.Start();
                    process.WaitForExit();
                    // WaitForExit with no timeout blocks until the installer closes. Any non-zero
                    // exit code, including ones that only mean a reboot is needed, counts as
                    // failure.
                    return process.HasExited && process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.LogError($"Failed to run .NET Framework installer at {installerPath}!", ex);
                return false;
            }
        }
    }
}
