using System;
using System.IO;
using System.Linq;
using Util.SybeVo.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Util.SybeVo.Tests
{
    /// <summary>
    /// Folders for one patch run under the temp path, with the environment pointed at the stand-ins
    /// in stubs/ as the README's start does.
    /// </summary>
    public class Workspace
    {
        /// <summary>
        /// An assembly of version 1.0.0.0 that the build makes.
        /// </summary>
        public static readonly string OldBinary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SybeVo.exe");

        /// <summary>
        /// An assembly of the target version 1.0.22206.2: this test assembly.
        /// </summary>
        public static readonly string NewBinary = typeof(Workspace).Assembly.Location;

        /// <summary>
        /// Sets the environment once per process: Mono reads MONO_REGISTRY_PATH only once.
        /// </summary>
        static Workspace()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            }

            stubs = Path.Combine(stubs, "stubs");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("windir", Path.Combine(stubs, "windir"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            InstallerStub = Path.Combine(stubs, "redist", "ndp48-web.exe");
            LoggerUtils.SetupLogger();
        }

        /// <summary>
        /// Makes the patch, service and services folders, with a core file of version 1.0.0.0 and
        /// release 528040 in the registry.
        /// </summary>
        public Workspace()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            PatchFolder = Directory.CreateDirectory(Path.Combine(root, "patch")).FullName;
            ServiceFolder = Directory.CreateDirectory(Path.Combine(root, "service")).FullName;
            Environment.SetEnvironmentVariable("SERVICES_DIR", Directory.CreateDirectory(Path.Combine(root, "services")).FullName);
            Installer = InstallerStub;
            SetRelease(528040);
            Write(ServiceFolder, "Core.exe", OldBinary);
        }

        /// <summary>
        /// Path to the stand-in for the .NET Framework installer.
        /// </summary>
        public static string InstallerStub { get; }

        /// <summary>
        /// Patch folder path.
        /// </summary>
        public string PatchFolder { get; }

        /// <summary>
        /// Service folder path.
        /// </summary>
        public string ServiceFolder { get; }

        /// <summary>
        /// .NET Framework installer path the run is given.
        /// </summary>
        public string Installer { get; set; }

        /// <summary>
        /// Records a .NET Framework release in Mono's registry, or removes it when null.
        /// </summary>
        /// <param name="release">Release key.</param>
        public void SetRelease(int? release)
        {
            string key = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", "software", "microsoft", "net framework setup", "ndp", "v4", "full");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), release == null ? "<values/>" : $"<values><value name=\"Release\" type=\"int\">{release}</value></values>");
        }

        /// <summary>
        /// Writes a file as a copy of another file, with text added at its end, which leaves its
        /// version as it is.
        /// </summary>
        /// <param name="folder">Folder to write in.</param>
        /// <param name="name">File name.</param>
        /// <param name="source">File to copy.</param>
        /// <param name="tail">Text to add.</param>
        public static void Write(string folder, string name, string source, string tail = "")
        {
            File.WriteAllBytes(Path.Combine(folder, name), Bytes(source, tail));
        }

        /// <summary>
        /// Tells whether a file holds what <see cref="Write"/> would write for the same arguments.
        /// </summary>
        /// <param name="folder">Folder of the file.</param>
        /// <param name="name">File name.</param>
        /// <param name="source">File it should equal.</param>
        /// <param name="tail">Text added to the source's bytes.</param>
        /// <returns>True when the bytes are equal.</returns>
        public static bool Holds(string folder, string name, string source, string tail = "")
        {
            return File.ReadAllBytes(Path.Combine(folder, name)).SequenceEqual(Bytes(source, tail));
        }

        /// <summary>
        /// Gets a file's bytes with text added at their end.
        /// </summary>
        /// <param name="source">File to read.</param>
        /// <param name="tail">Text to add.</param>
        /// <returns>The bytes.</returns>
        private static byte[] Bytes(string source, string tail)
        {
            return File.ReadAllBytes(source).Concat(System.Text.Encoding.UTF8.GetBytes(tail)).ToArray();
        }

        /// <summary>
        /// Sets a service's status and start type, e.g. "Running 2".
        /// </summary>
        /// <param name="name">Service name.</param>
        /// <param name="state">Status and start type.</param>
        public static void SetService(string name, string state)
        {
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR"), name), state);
        }

        /// <summary>
        /// Gets a service's status.
        /// </summary>
        /// <param name="name">Service name.</param>
        /// <returns>Status.</returns>
        public static string ServiceStatus(string name)
        {
            return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR"), name)).Split(' ')[0];
        }

        /// <summary>
        /// Runs a Patcher for the core file Core.exe with the config Core.exe.config, at the target
        /// version Program.cs names.
        /// </summary>
        /// <param name="doRegAsm">Whether the license DLL is registered.</param>
        /// <param name="services">Services to stop and restart.</param>
        /// <returns>What the run printed.</returns>
        public string Run(bool doRegAsm, params string[] services)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new Patcher(ServiceFolder, "Core.exe", 528040, Installer, services, PatchFolder, "1.0.22206.2", "Core.exe.config", doRegAsm).Patch();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }
    }
}
