using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Util.SybeVo.Tests
{
    /// <summary>
    /// Patch runs through the stand-ins, one group of tests a job.
    /// </summary>
    public class PatcherTests
    {
        /// <summary>
        /// The folders of the test's run.
        /// </summary>
        private readonly Workspace _workspace = new Workspace();

        /// <summary>
        /// A run replaces the older binaries, registers the license DLL, updates the config at the
        /// target version and leaves a running service running.
        /// </summary>
        [Fact]
        public void Patch_ReplacesOlderBinaries_RegistersLicenseDll_UpdatesConfig()
        {
            Workspace.SetService("Svc", "Running 3");
            Workspace.Write(_workspace.ServiceFolder, "Lib.dll", Workspace.OldBinary);
            Workspace.Write(_workspace.ServiceFolder, "BRIRITOR.Network.LicenseConnector.dll", Workspace.OldBinary);
            File.WriteAllText(Path.Combine(_workspace.ServiceFolder, "Core.exe.config"), "old");
            Workspace.Write(_workspace.PatchFolder, "Lib.dll", Workspace.NewBinary);
            Workspace.Write(_workspace.PatchFolder, "Core.exe", Workspace.NewBinary);
            File.WriteAllText(Path.Combine(_workspace.PatchFolder, "Core.exe.config"), "new");

            string output = _workspace.Run(true, "Svc");

            Assert.Contains("Patching done!", output);
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Lib.dll", Workspace.NewBinary));
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Core.exe", Workspace.NewBinary));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_workspace.ServiceFolder, "Core.exe.config")));
            Assert.DoesNotContain("Failed to start service", output);
            Assert.Equal("Running", Workspace.ServiceStatus("Svc"));
        }

        /// <summary>
        /// A missing installer, patch folder, service folder or core file ends the patch before any
        /// service stops.
        /// </summary>
        /// <param name="missing">What is missing.</param>
        /// <param name="expected">What the run prints.</param>
        [Theory]
        [InlineData("installer", "Failed to locate .NET installer!")]
        [InlineData("patch folder", "Failed to locate patch folder!")]
        [InlineData("service folder", "Failed to locate service folder")]
        [InlineData("core file", "Failed to locate core service file")]
        public void Patch_WithMissingInput_StopsNothing(string missing, string expected)
        {
            Workspace.SetService("Svc", "Running 3");
            Workspace.Write(_workspace.ServiceFolder, "Lib.dll", Workspace.OldBinary);
            Workspace.Write(_workspace.PatchFolder, "Lib.dll", Workspace.NewBinary);
            switch (missing)
            {
                case "installer":
                    _workspace.Installer += ".missing";
                    break;
                case "patch folder":
                    Directory.Delete(_workspace.PatchFolder, true);
                    break;
                case "service folder":
                    Directory.Delete(_workspace.ServiceFolder, true);
                    break;
                default:
                    File.Delete(Path.Combine(_workspace.ServiceFolder, "Core.exe"));
                    break;
            }

            string output = _workspace.Run(false, "Svc");

            Assert.Contains(expected, output);
            Assert.DoesNotContain("Stopping relevant Windows service(s)", output);
        }

        /// <summary>
        /// A release below the key, or none, runs the installer, and the patch goes on only when it
        /// succeeds; a release at or above the key runs no installer.
        /// </summary>
        /// <param name="release">Release in the registry.</param>
        /// <param name="installer">Installer to run, or null for the stand-in.</param>
        /// <param name="expected">What the run prints.</param>
        [Theory]
        [InlineData(null, null, "Patching done!")]
        [InlineData(461808, "/bin/false", ".NET Framework installation failed!")]
        [InlineData(528040, "/bin/false", "Patching done!")]
        public void Patch_ChecksDotNetRelease(int? release, string installer, string expected)
        {
            Workspace.SetService("Svc", "Running 3");
            _workspace.SetRelease(release);
            _workspace.Installer = installer ?? Workspace.InstallerStub;

            string output = _workspace.Run(false, "Svc");

            Assert.Contains(expected, output);
            Assert.Equal(expected == "Patching done!", output.Contains("Stopping relevant Windows service(s)"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                Assert.Equal(expected == "Patching done!" ? 528040 : release, key.GetValue("Release"));
            }
        }

        /// <summary>
        /// An unknown service ends the patch before any file is copied, and the service stopped
        /// before it is started again.
        /// </summary>
        [Fact]
        public void Patch_WithUnknownService_RestartsStoppedOnes()
        {
            Workspace.SetService("Svc", "Running 3");
            Workspace.Write(_workspace.ServiceFolder, "Lib.dll", Workspace.OldBinary);
            Workspace.Write(_workspace.PatchFolder, "Lib.dll", Workspace.NewBinary);

            string output = _workspace.Run(false, "Svc", "Missing");

            Assert.Contains("Service Missing does not exist!", output);
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Lib.dll", Workspace.OldBinary));
            Assert.Equal("Running", Workspace.ServiceStatus("Svc"));
        }

        /// <summary>
        /// A service that stops after its handler was made is seen as stopped, not stopped again.
        /// </summary>
        [Fact]
        public void Stop_WithServiceStoppedMeanwhile_Succeeds()
        {
            Workspace.SetService("Svc", "Running 3");
            WinServiceHandler handler = new WinServiceHandler("Svc");
            Workspace.SetService("Svc", "Stopped 3");

            Assert.Null(Record.Exception(() => handler.Stop()));
        }

        /// <summary>
        /// After a patch, a stopped service is running when its start type is automatic and stays
        /// stopped when it is manual.
        /// </summary>
        /// <param name="state">Status and start type before the patch.</param>
        /// <param name="expected">Status after the patch.</param>
        [Theory]
        [InlineData("Stopped 2", "Running")]
        [InlineData("Stopped 3", "Stopped")]
        public void Patch_RestartsStoppedServiceByStartType(string state, string expected)
        {
            Workspace.SetService("Svc", state);

            Assert.Contains("Patching done!", _workspace.Run(false, "Svc"));
            Assert.Equal(expected, Workspace.ServiceStatus("Svc"));
        }

        /// <summary>
        /// Patch files that are older, of equal version or with no namesake are left alone, and so
        /// is the config while the core file is below the target version.
        /// </summary>
        [Fact]
        public void Patch_LeavesNewerOrEqualUnmatchedFilesAndConfig()
        {
            Workspace.Write(_workspace.ServiceFolder, "Older.dll", Workspace.NewBinary);
            Workspace.Write(_workspace.ServiceFolder, "Equal.exe", Workspace.OldBinary, "installed");
            File.WriteAllText(Path.Combine(_workspace.ServiceFolder, "Core.exe.config"), "old");
            Workspace.Write(_workspace.PatchFolder, "Older.dll", Workspace.OldBinary);
            Workspace.Write(_workspace.PatchFolder, "Equal.exe", Workspace.OldBinary);
            Workspace.Write(_workspace.PatchFolder, "Unmatched.dll", Workspace.NewBinary);
            File.WriteAllText(Path.Combine(_workspace.PatchFolder, "Core.exe.config"), "new");

            Assert.Contains("Patching done!", _workspace.Run(false));
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Older.dll", Workspace.NewBinary));
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Equal.exe", Workspace.OldBinary, "installed"));
            Assert.False(File.Exists(Path.Combine(_workspace.ServiceFolder, "Unmatched.dll")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_workspace.ServiceFolder, "Core.exe.config")));
        }

        /// <summary>
        /// A config that the service folder lacks is copied there once the core file is at the
        /// target version.
        /// </summary>
        [Fact]
        public void Patch_CopiesConfigNewToServiceFolder()
        {
            Workspace.Write(_workspace.ServiceFolder, "Core.exe", Workspace.NewBinary);
            File.WriteAllText(Path.Combine(_workspace.PatchFolder, "Core.exe.config"), "new");

            Assert.Contains("Patching done!", _workspace.Run(false));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_workspace.ServiceFolder, "Core.exe.config")));
        }

        /// <summary>
        /// A file with no version counts as version 0, so it is left alone and the patch goes on.
        /// </summary>
        [Fact]
        public void Patch_CountsFileWithNoVersionAsZero()
        {
            File.WriteAllText(Path.Combine(_workspace.ServiceFolder, "Native.dll"), "installed");
            File.WriteAllText(Path.Combine(_workspace.PatchFolder, "Native.dll"), "patch");
            Workspace.Write(_workspace.ServiceFolder, "Lib.dll", Workspace.OldBinary);
            Workspace.Write(_workspace.PatchFolder, "Lib.dll", Workspace.NewBinary);

            Assert.Contains("Patching done!", _workspace.Run(false));
            Assert.Equal("installed", File.ReadAllText(Path.Combine(_workspace.ServiceFolder, "Native.dll")));
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Lib.dll", Workspace.NewBinary));
        }

        /// <summary>
        /// A failure after binaries were copied (no license DLL, so RegAsm fails) restores each
        /// overwritten file and leaves no backup folder.
        /// </summary>
        [Fact]
        public void Patch_FailingAfterCopy_RollsBack()
        {
            Workspace.Write(_workspace.ServiceFolder, "Rolled.dll", Workspace.OldBinary);
            Workspace.Write(_workspace.PatchFolder, "Rolled.dll", Workspace.NewBinary);
            string[] tempFolders = Directory.GetDirectories(Path.GetTempPath());

            string output = _workspace.Run(true);

            Assert.Contains("Failed to register license DLL", output);
            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "Rolled.dll", Workspace.OldBinary));
            Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath()).Except(tempFolders), folder => File.Exists(Path.Combine(folder, "Rolled.dll")));
        }

        /// <summary>
        /// A file that can't be restored (its backup is gone) leaves the rest restored and the
        /// backups kept.
        /// </summary>
        [Fact]
        public void Cleanup_WithFailedRestore_RestoresTheRestAndKeepsBackups()
        {
            string[] names = { "A.dll", "B.dll" };
            foreach (string name in names)
            {
                Workspace.Write(_workspace.ServiceFolder, name, Workspace.OldBinary);
                Workspace.Write(_workspace.PatchFolder, name, Workspace.NewBinary);
            }

            string[] tempFolders = Directory.GetDirectories(Path.GetTempPath());
            FileTransferHandler handler = new FileTransferHandler(_workspace.PatchFolder, _workspace.ServiceFolder);
            handler.CopyFiles(names, true);
            string backupFolder = Directory.GetDirectories(Path.GetTempPath()).Except(tempFolders).Single(folder => File.Exists(Path.Combine(folder, "A.dll")));
            File.Delete(Path.Combine(backupFolder, "A.dll"));

            handler.Cleanup(true);

            Assert.True(Workspace.Holds(_workspace.ServiceFolder, "B.dll", Workspace.OldBinary));
            Assert.True(Directory.Exists(backupFolder));
        }
    }
}
