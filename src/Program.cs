using System;
using System.IO;
using Util.SybeVo.Utils;

namespace Util.SybeVo
{
    /// <summary>
    /// Main application.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Executes the BRIRITOR Windows Service Patcher application.
        /// </summary>
        /// <param name="args">System arguments.</param>
        static void Main(string[] args)
        {
            // specifies target .NET Framework version to install
            // default value: 528040 (.NET Framework 4.8)
            int dotNetVersionReleaseKey = 528040;

            // specifies .NET Framework installer path
            string dotNetInstallerPath = Path.GetFullPath(Path.Combine("redist", "ndp48-web.exe"));

            // specifies path of the service installation root folder (\Common Files\Sage Software)
            string serviceFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Sage Software");

            // specifies relative path of Service Patch folder
            string patchFolderPath = Path.GetFullPath("patches");

            // specifies target version for core service file BRIRITOR.Phoenix.Server.exe or BRIRITOR.Common.OnlineUpdate.UpdateService.exe
            string coreFileTargetVersion = "1.0.22206.2";

            // specifies relative path of BRIRITOR License Service folder
            string licSvcPatchFolderPath = Path.Combine(patchFolderPath, "LicenseService");
            // Each service gets its own pair of paths, one under the patch folder and one under
            // the service root, and these must match the layout of the patch folder.
            string licSvcServiceFolderPath = Path.Combine(serviceFolderPath, "LicenseService");
            string licSvcCoreFileName = "BRIRITOR.Phoenix.Server.exe";
            string[] licSvcServices = new string[] { "SageBRIRITORLicenseService", "SageBRIRITORServiceWatchdog" };
            string licSvcConfigFileName = "BRIRITOR.Phoenix.Server.exe.config";

            // specifies relative path of BRIRITOR Updater Service folder
            string updSvcPatchFolderPath = Path.Combine(patchFolderPath, "UpdateService");
            string updSvcServiceFolderPath = Path.Combine(serviceFolderPath, "UpdateService");
            string updSvcCoreFileName = "BRIRITOR.Common.OnlineUpdate.UpdateService.exe";
            // The service names must match the installed service names exactly; an unknown name
            // aborts that service's patch.
            string[] updSvcServices = new string[] { "SageBRIRITORUpdateService" };
            string updSvcConfigFileName = "BRIRITOR.Common.OnlineUpdate.UpdateService.exe.config";

            // setup logger
            LoggerUtils.SetupLogger();

            // patch BRIRITOR License Service
            Console.WriteLine("Running patch for BRIRITOR License Service...");
            LoggerUtils.LogInfo("Running patch for BRIRITOR License Service...");

            Patcher licSvcPatcher = new Patcher(
                licSvcServiceFolderPath,
                licSvcCoreFileName,
                dotNetVersionReleaseKey,
                dotNetInstallerPath,
                licSvcServices,
                licSvcPatchFolderPath,
                coreFileTargetVersion,
                licSvcConfigFileName,
                true);
            // Patch catches its own errors, so a failed first patch still lets the second one run.
            licSvcPatcher.Patch();

            // patch BRIRITOR Updater Service
            Console.WriteLine("\nRunning patch for BRIRITOR Updater Service...");
            LoggerUtils.LogInfo("Running patch for BRIRITOR Updater Service...");

            Patcher updSvcPatcher = new Patcher(
                updSvcServiceFolderPath,
                updSvcCoreFileName,
                dotNetVersionReleaseKey,
                dotNetInstallerPath,
                updSvcServices,
                updSvcPatchFolderPath,
                coreFileTargetVersion,
                updSvcConfigFileName,
                false);
            // The second run checks the .NET release key again, but by then the first run has
            // normally installed the runtime already.
            updSvcPatcher.Patch();

            Console.WriteLine("\nAll done! Press any key to exit.");
            LoggerUtils.LogInfo("All done!");
            Console.ReadKey();
        }
    }
}
