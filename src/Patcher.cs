/*
 * Patches one installed Windows service folder from a patch folder, and keeps going past any
 * failure so the caller can run the next patch. Patch first checks that the .NET installer, patch
 * folder, service folder and core file exist, then installs .NET when the registry release key is
 * too low. Next it stops the configured services and replaces each existing .dll or .exe whose
 * patch copy has a higher file version. It can also register a DLL with RegAsm, and it copies the
 * config file once the core file reaches the target version. Its finally block restores backups
 * when needed and restarts services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Util.SybeVo.Utils;

namespace Util.SybeVo
{
    /// <summary>
    /// The Patcher application's patcher class.
    /// </summary>
    public class Patcher
    {
        /// <summary>
        /// Service folder path.
        /// </summary>
        private readonly string _serviceFolderPath;

        /// <summary>
        /// Core file name.
        /// </summary>
        private readonly string _coreFileName;

        /// <summary>
        /// .NET Framework version release key.
        /// </summary>
        private readonly int _dotNetVersionReleaseKey;

        /// <summary>
        /// .NET Framework installer path.
        /// </summary>
        private readonly string _dotNetInstallerPath;

        /// <summary>
        /// List of services to stop & restart.
        /// </summary>
        private readonly string[] _services;

        /// <summary>
        /// Patch folder path.
        /// </summary>
        private readonly string _patchFolderPath;

        /// <summary>
        /// Core service file target version.
        /// </summary>
        private readonly string _coreFileTargetVersion;

        /// <summary>
        /// Config file name.
        /// </summary>
        private readonly string _configFileName;

        /// <summary>
        /// DLL registration to .NET Framework's Assembly flag.
        /// </summary>
        private readonly bool _doRegAsmLicenseConnector;

        /// <summary>
        /// Creates an instance of the Patcher application's patcher class.
        /// </summary>
        /// <param name="serviceFolderPath">Service folder path.</param>
        /// <param name="coreFileName">Core file name.</param>
        /// <param name="dotNetVersionReleaseKey">.NET version release key.</param>
        /// <param name="dotNetInstallerPath">.NET installer path.</param>
        /// <param name="services">List of services to stop & restart.</param>
        /// <param name="patchFolderPath">Patch folder path.</param>
        /// <param name="coreFileTargetVersion">Core service file target version.</param>
        /// <param name="configFileName">Config file name.</param>
        /// <param name="doRegAsmLicenseConnector">DLL registration to .NET Framework's Assembly flag.</param>
        public Patcher(string serviceFolderPath, string coreFileName, int dotNetVersionReleaseKey, string dotNetInstallerPath, string[] services, string patchFolderPath, string coreFileTargetVersion, string configFileName, bool doRegAsmLicenseConnector)
        {
            // Values are stored as given, with no checks. A missing path is only detected when
            // Patch runs.
            _serviceFolderPath = serviceFolderPath;
            _coreFileName = coreFileName;
            _dotNetVersionReleaseKey = dotNetVersionReleaseKey;
            _dotNetInstallerPath = dotNetInstallerPath;
            _services = services;
            _patchFolderPath = patchFolderPath;
            _coreFileTargetVersion = coreFileTargetVersion;
            _configFileName = configFileName;
            _doRegAsmLicenseConnector = doRegAsmLicenseConnector;
        }

        /// <summary>
        /// Executes the patching sub-service.
        /// </summary>
        public void Patch()
        {
            // A handler is added before its Stop call, so the finally block also restarts a
            // service whose stop attempt threw.
            IList<WinServiceHandler> winServiceHandlers = new List<WinServiceHandler>();
            // This stays true until the very last step succeeds. Any exception, even after files
            // were already copied, makes Cleanup restore the backups.
            bool rollback = true;
            // Still null in the finally block when no file transfer began. In that case no file
            // was touched and there is nothing to restore.
            FileTransferHandler fileTransferHandler = null;

            try
            {
                // verify .NET Framework installer exists at specified path
                if (!File.Exists(_dotNetInstallerPath))
                {
                    LoggerUtils.LogError($"Failed to locate .NET Framework installer at {_dotNetInstallerPath}!");
                    // Every existence check runs before any service or file is changed. A failure
                    // here therefore aborts with the machine untouched.
                    throw new ApplicationInfoException("Failed to locate .NET installer!");
                }

                LoggerUtils.LogInfo($".NET Framework installer exists at {_dotNetInstallerPath}.");

                // verify service patch folder exists at specified path
                if (!Directory.Exists(_patchFolderPath))
                {
                    LoggerUtils.LogError($"Failed to service patch folder at {_patchFolderPath}!");
                    throw new ApplicationInfoException("Failed to locate patch folder!");
                }

                LoggerUtils.LogInfo($"Service patch folder exists at {_patchFolderPath}.");

                // verify service installation folder exists at specified path
                Console.WriteLine("Verifying service installation folder...");
                if (!Directory.Exists(_serviceFolderPath))
                {
                    LoggerUtils.LogError($"Failed to locate service folder \"{_serviceFolderPath}\"!");
                    throw new ApplicationInfoException($"Failed to locate service folder \"{_serviceFolderPath}\"!");
                }

                LoggerUtils.LogInfo($"Service installation folder exists at {_serviceFolderPath}");

                // verify core service file exists in service installation folder
                string coreFilePath = Path.Combine(_serviceFolderPath, _coreFileName);
                // The core file must exist up front because its version decides, at the end,
                // whether the config file is replaced.
                if (!File.Exists(coreFilePath))
                {
                    LoggerUtils.LogError($"Failed to locate core service file {_serviceFolderPath} ...");
                    throw new ApplicationInfoException($"Failed to locate core service file \"{coreFilePath}\"!");
                }

                LoggerUtils.LogInfo($"Service installation folder exists at {_serviceFolderPath}.");

                // verify target .NET Framework version
                if (!DotNetUtils.CheckDotNetVersion(_dotNetVersionReleaseKey))
                {
                    // CheckDotNetVersion also returns false when the registry key or its Release
                    // value is absent, so that case runs the installer too.
                    LoggerUtils.LogInfo($".NET Framework version release key is older than {_dotNetVersionReleaseKey}, updating .NET Framework runtime...");

                    // update .NET Framework runtime
                    Console.WriteLine("Updating .NET Framework runtime...");
                    // Blocks until the installer exits and returns true only for exit code 0. It
                    // logs its own exceptions instead of throwing them.
                    bool isSuccess = DotNetUtils.RunDotNetInstaller(_dotNetInstallerPath);
                    if (!isSuccess)
                    {
                        throw new ApplicationInfoException(".NET Framework installation failed!");
                    }

                    LoggerUtils.LogInfo("Successfully updated .NET Framework runtime.");
                }

                LoggerUtils.LogInfo(".NET Framework runtime is up to date.");

                // stop target Windows service(s)
                Console.WriteLine("Stopping relevant Windows service(s)...");
                foreach (string service in _services)
                {
                    // Throws ApplicationInfoException for an unknown service before the handler is
                    // added, so only services actually found are restarted later.
                    WinServiceHandler winServiceHandler = new WinServiceHandler(service);
                    winServiceHandlers.Add(winServiceHandler);
                    // Waits up to 67 seconds for each service in turn before the next one is
                    // stopped.
                    winServiceHandler.Stop();
                }

                LoggerUtils.LogInfo("Successfully stopped relevant Windows service(s).");

                // start file patching
                Console.WriteLine("Updating relevant binary files...");

                // get list of patch file names
                List<string> patchFileNames = new List<string>();
                // Only top-level files are listed, and the suffix match is case-sensitive, so a
                // name such as "A.DLL" is not picked up.
                foreach (string patchFilePath in Directory.GetFiles(_patchFolderPath))
                {
                    if (patchFilePath.EndsWith(".dll") || patchFilePath.EndsWith(".exe"))
                    {
                        patchFileNames.Add(Path.GetFileName(patchFilePath));
                        LoggerUtils.LogInfo($"Added {patchFilePath} to list of files to patch.");
                    }
                }

                // The constructor creates a fresh random temp directory that holds backups of
                // every destination file about to be overwritten.
                fileTransferHandler = new FileTransferHandler(_patchFolderPath, _serviceFolderPath);

                foreach (string patchFileName in patchFileNames)
                {
                    string patchFilePath = Path.Combine(_patchFolderPath, patchFileName);
                    // Files missing from the service folder are skipped, so a patch only replaces
                    // existing files and never adds new ones.
                    string serviceFilePath = Path.Combine(_serviceFolderPath, patchFileName);

                    // verify patch file exists in service folder
                    if (File.Exists(serviceFilePath))
                    {
                        LoggerUtils.LogInfo($"{patchFileName} exists in service folder {_serviceFolderPath}.");

                        // check target & service file version
                        if (FileVersionUtils.GetVersionFromFile(patchFilePath) > FileVersionUtils.GetVersionFromFile(serviceFilePath))
                        {
                            // Example: patch 1.0.22206.2 against installed 1.0.22100.0 is copied,
                            // while equal versions are skipped. An unreadable version counts as
                            // 0.0, so an unreadable patch file is never copied.
                            LoggerUtils.LogInfo("Patch file is newer than the current file in the service folder. Proceed to copy with overwrite ...");

                            // overwrite file
                            fileTransferHandler.CopyFile(patchFileName, true);
                        }
                    }
                }

                // reg asm
                if (_doRegAsmLicenseConnector)
                {
                    Console.WriteLine("Registering required DLL(s) to .NET Framework assembly...");
                    LoggerUtils.LogInfo("Registering required DLL(s) to .NET Framework assembly...");
                    // Runs after the copies so the patched DLL is the one registered. A failure
                    // becomes ApplicationInfoException and triggers rollback.
                    RegAsm(_serviceFolderPath);
                }

                // check core service file version
                if (FileVersionUtils.GetVersionFromFile(coreFilePath) == new Version(_coreFileTargetVersion))
                {
                    // The core file is read again after the copies, so this compares its patched
                    // version. A target string that cannot be parsed throws and is handled by the
                    // general catch.
                    LoggerUtils.LogInfo($"Core service file has met the target version {_coreFileTargetVersion}. Proceed to copy with overwrite config file ...");

                    // overwrite config file
                    Console.WriteLine("Updating config file...");
                    // The config file is taken from the patch folder root and backed up like the
                    // binaries, so rollback restores it too.
                    fileTransferHandler.CopyFile(_configFileName, true);
                }

                // Cleared only here, after every step has succeeded.
                rollback = false;
                Console.WriteLine("Patching done!");
                LoggerUtils.LogInfo("Patching done!");
            }
            catch (ApplicationInfoException ex)
            {
                // Only the message is shown for expected failures. Details were already logged
                // where the exception was thrown.
                Console.WriteLine(ex.Message);
                Console.WriteLine("Patch aborted!");
                Console.WriteLine("Rolling back changes...");
                LoggerUtils.LogInfo("Patch aborted! Rolling back changes...");
            }
            catch (Exception ex)
            {
                // Any other exception, such as an access error or a bad version string, prints its
                // full text and still rolls back.
                Console.WriteLine("Uncaught error:");
                Console.WriteLine(ex.ToString());
                Console.WriteLine("Patch aborted!");
                Console.WriteLine("Rolling back changes...");
                LoggerUtils.LogError("Uncaught error!", ex);
                LoggerUtils.LogInfo("Patch aborted! Rolling back changes...");
            }
            finally
            {
                // Files are restored before services restart, so on rollback the services start
                // again with their original binaries.
                if (fileTransferHandler != null)
                {
                    Console.WriteLine("Cleaning up file transfer(s)...");
                    fileTransferHandler.Cleanup(rollback);
                }

                if (winServiceHandlers.Count > 0)
                {
                    Console.WriteLine("Cleaning up Windows service(s)...");
                }

                // Each handler starts its service again only if it was running when the handler
                // was created, or if the sc.exe query shows an automatic start type.
                foreach (WinServiceHandler winServiceHandler in winServiceHandlers)
                {
                    if (winServiceHandler != null) 
                        winServiceHandler.Cleanup();
                }
            }
        }

        /// <summary>
        /// Executes DLL registration to .NET Framework's Assembly.
        /// </summary>
        /// <param name="serviceFolderPath">Service folder path.</param>
        private void RegAsm(string serviceFolderPath)
        {
            try
            {
                // construct regasm args & file path
                string dllFilePath = Path.Combine(serviceFolderPath, "BRIRITOR.Network.LicenseConnector.dll");
                // Expands %windir% into a fixed path under the v4.0.30319 Framework folder.
                string regAsmPath = Environment.ExpandEnvironmentVariables("%windir%\\Microsoft.NET\\Framework\\v4.0.30319\\RegAsm.exe");
                // The DLL path is quoted so spaces survive. /codebase records that path when the
                // assembly is registered.
                string args = $"\"{dllFilePath}\" /codebase";

                // start regasm process
                using (Process process = new Process())
                {
                    // Runs hidden without the shell and with this process's rights, unlike the
                    // installer, which is launched with the runas verb.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = regAsmPath;
                    process.StartInfo.Arguments = args;
                    process.Start();
                    process.WaitForExit();

                    // A nonzero exit code is turned into an exception so the catch below handles
                    // it the same way as a start failure.
                    if (process.ExitCode != 0)
                    {
                        throw new Exception($"Args: {args}.\nExit Code: {process.ExitCode}.");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.LogError("Failed to register lincese DLL to .NET Framework assembly!", ex);
                // Every failure here, including a missing RegAsm.exe, surfaces as
                // ApplicationInfoException, so Patch aborts and rolls back.
                throw new ApplicationInfoException("Failed to register license DLL to .NET Framework assembly!");
            }
        }
    }
}
