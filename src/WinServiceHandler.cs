using System;
using System.Diagnostics;
using System.ServiceProcess;
using Util.SybeVo.Utils;

namespace Util.SybeVo
{
    /// <summary>
    /// Class to handle Windows service operations.
    /// </summary>
    public class WinServiceHandler
    {
        /// <summary>
        /// Service name.
        /// </summary>
        private string _serviceName;

        /// <summary>
        /// Service controller instance.
        /// </summary>
        private ServiceController _serviceController;

        /// <summary>
        /// Initial service status at the time this application is executed.
        /// </summary>
        private ServiceControllerStatus _initialStatus;

        /// <summary>
        /// Creates an instance of Windows service handler.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        public WinServiceHandler(string serviceName)
        {
            try
            {
                _serviceController = new ServiceController(serviceName);
                // Reading Status makes the controller contact the service, so a missing service
                // throws here and not later.
                _initialStatus = _serviceController.Status;
            }
            catch
            {
                throw new ApplicationInfoException($"Service {serviceName} does not exist!");
            }

            // Assigned only after the lookup succeeds; on failure the caller never receives the
            // object.
            _serviceName = serviceName;
        }

        /// <summary>
        /// Stops Windows service, waiting up to 67 seconds for it to reach the stopped status.
        /// </summary>
        public void Stop()
        {
            try
            {
                // The controller keeps the status it read in the constructor; a service that
                // stopped since then must be seen as stopped.
                _serviceController.Refresh();

                // Returning early for a stopped service still leaves the handler in the list, so
                // Cleanup restarts it only if it is set to start automatically.
                if (_serviceController.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    LoggerUtils.LogInfo($"{_serviceName} is already stopped.");
                    return;
                }

                LoggerUtils.LogInfo($"Stopping service {_serviceName}...");

                // Calling Stop on a service that is already stopping would throw, so the code only
                // waits in that case.
                if (!_serviceController.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    _serviceController.Stop();
                }

                // WaitForStatus throws TimeoutException after 67 seconds, which is reported as a
                // failure to stop.
                _serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 67));
            }
            catch (Exception ex)
            {
                LoggerUtils.LogError($"Failed to stop service {_serviceName}!", ex);
                throw new ApplicationInfoException($"Failed to stop service {_serviceName}!");
            }
        }

        /// <summary>
        /// Clean up operation to return the Windows service at its previous status.
        /// </summary>
        public void Cleanup()
        {
            // The sc query runs only when the service was not running at the start, because the ||
            // operator skips it otherwise.
            if (_initialStatus.Equals(ServiceControllerStatus.Running) || CheckAutoRestart())
            {
                try
                {
                    _serviceController.Start();
                }
                catch (Exception ex)
                {
                    LoggerUtils.LogError($"Failed to start service {_serviceName}!", ex);
                    Console.WriteLine($"Failed to start service {_serviceName}!");
                }
            }
        }

        /// <summary>
        /// Checks Windows service automatic restart settings.
        /// </summary>
        /// <returns>Boolean flag if service is set to automatic.</returns>
        private bool CheckAutoRestart()
        {
            string queryResult = string.Empty;

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.FileName = "sc.exe";
                    process.StartInfo.Arguments = $"qc \"{_serviceName}\"";
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    foreach (string line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (line.Contains("START_TYPE"))
                        {
                            queryResult += line + Environment.NewLine;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerUtils.LogError($"Failed to query startup type for service {_serviceName}!", ex);
                // This is thrown from Cleanup, which is called in Patch's finally block. It is not
                // caught there, so it ends the restart loop and escapes Patch.
                throw new ApplicationInfoException($"Failed to query startup type for service {_serviceName}");
            }

            // sc reports an automatic start type as "2   AUTO_START". The check just looks for the
            // character '2' anywhere in the START_TYPE lines.
            return queryResult.Contains("2");
        }
    }
}
