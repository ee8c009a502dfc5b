// Stand-in for Windows' Service Control Manager (System.ServiceProcess), compiled off Windows in
// its place. Each installed service is a text file named as the service in the folder that the
// environment variable SERVICES_DIR names, holding its status and its start type as sc.exe numbers
// them, e.g. "Running 2" (2 automatic, 3 manual, 4 disabled). No file means no such service.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    /// <summary>
    /// Status of a Windows service.
    /// </summary>
    public enum ServiceControllerStatus
    {
        /// <summary>
        /// The service is not running.
        /// </summary>
        Stopped = 1,

        /// <summary>
        /// The service is stopping.
        /// </summary>
        StopPending = 3,

        /// <summary>
        /// The service is running.
        /// </summary>
        Running = 4
    }

    /// <summary>
    /// Controls one service of the stand-in Service Control Manager.
    /// </summary>
    public class ServiceController
    {
        /// <summary>
        /// Path to the service's file.
        /// </summary>
        private readonly string _serviceFilePath;

        /// <summary>
        /// Status last read from the service's file, kept until <see cref="Refresh"/> as the
        /// Service Control Manager's controller keeps it; null until it is read.
        /// </summary>
        private ServiceControllerStatus? _status;

        /// <summary>
        /// Creates a controller for the named service.
        /// </summary>
        /// <param name="name">Service name.</param>
        public ServiceController(string name)
        {
            _serviceFilePath = Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? "", name);
        }

        /// <summary>
        /// Gets the service's current status; throws when there is no such service.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null)
                {
                    _status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ReadFields()[0]);
                }

                return _status.Value;
            }
        }

        /// <summary>
        /// Forgets the kept status, so that the next read of <see cref="Status"/> reads it anew.
        /// </summary>
        public void Refresh()
        {
            _status = null;
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        public void Stop()
        {
            WriteStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        public void Start()
        {
            WriteStatus(ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Waits until the service reaches the given status; throws once the timeout passes.
        /// </summary>
        /// <param name="desiredStatus">Status to wait for.</param>
        /// <param name="timeout">Longest time to wait.</param>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"Service did not reach status {desiredStatus} in time.");
                }

                Thread.Sleep(100);
                Refresh();
            }
        }

        /// <summary>
        /// Reads the status and start type from the service's file.
        /// </summary>
        /// <returns>The file's fields.</returns>
        private string[] ReadFields()
        {
            if (!File.Exists(_serviceFilePath))
            {
                throw new InvalidOperationException($"Service {Path.GetFileName(_serviceFilePath)} was not found.");
            }

            return File.ReadAllText(_serviceFilePath).Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Writes a new status to the service's file, keeping its start type; throws when the
        /// service already has that status, as the Service Control Manager refuses to start a
        /// running service or stop a stopped one.
        /// </summary>
        /// <param name="status">New status.</param>
        private void WriteStatus(ServiceControllerStatus status)
        {
            string[] fields = ReadFields();
            if (fields[0] == status.ToString())
            {
                throw new InvalidOperationException($"Service {Path.GetFileName(_serviceFilePath)} is already {status}.");
            }

            File.WriteAllText(_serviceFilePath, $"{status} {fields[1]}");
        }
    }
}
