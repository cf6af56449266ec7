/*
 * Wraps Windows service control for the installer. Status is read through ServiceController, while
 * create, start, stop and delete are done by running sc.exe through CommandUtil. sc.exe returns
 * before the change takes effect, so each change is followed by polling GetStatus once per second
 * with WaitStatusMatch or WaitStatusUnmatch. Failures come back as result enums or false, with the
 * details logged. SetServicePipeTimeout writes a machine-wide registry value rather than a
 * per-service one.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

using Utility;
using WindowsUtil;
namespace InstallerTools
{
    public class WindowsServiceUtil
    {
        public enum InstallResult { SUCCESS, CREATE_ERROR, START_ERROR, OTHER_ERROR }
        public enum UninstallResult { SUCCESS, STOP_ERROR, DELETE_ERROR, OTHER_ERROR}

        private readonly Logger logger = new Logger();

        public WindowsServiceUtil()
        {

        }

        /// <summary>
        /// Enumerates every installed service on each call and compares ServiceName with ordinal,
        /// case-sensitive equality.
        /// </summary>
        public bool IsExistsService(string service_name)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == service_name);
        }

        /// <summary>
        /// NOT_EXIST is 0, so the members from STOPPED (1) through PAUSED (7) line up with the
        /// numeric values of ServiceControllerStatus, which makes the direct cast in GetStatus
        /// valid.
        /// </summary>
        public enum ServiceStatus { NOT_EXIST, STOPPED, START_PENDING, STOP_PENDING, RUNNING, CONTINUE_PENDING, PAUSE_PENDING, PAUSED }
        public ServiceStatus GetStatus(string service_name)
        {
            var services = ServiceController.GetServices();

            foreach (var service in services)
            {
                if (service.ServiceName == service_name)
                {
                    // For example, ServiceControllerStatus.Running (4) casts to RUNNING (4).
                    return (ServiceStatus)service.Status;
                }
            }

            return ServiceStatus.NOT_EXIST;
        }


        /// <summary>
        /// Creates the service with sc.exe if it is absent, optionally changes the pipe timeout,
        /// then starts it. The start always runs, so an existing service is restarted by
        /// StartService.
        /// </summary>
        public async Task<InstallResult> InstallService(string service_name, string service_exe_path, int service_pipe_timeout_sec = 60, bool is_wait_start = false)
        {
            try
            {
                ServiceStatus service_status = GetStatus(service_name);
                if(service_status == ServiceStatus.NOT_EXIST)
                {

                    // sc.exe expects "binPath=" and its value as separate tokens, with the space
                    // after the equals sign, which is why they are separate array items.
                    string[] args = { "sc.exe", "create", service_name ?? "", "binPath=", service_exe_path ?? "" , "start=", "auto" };
                    CommandUtil command_util = new CommandUtil();
                    CommandUtil.CommandResult result = command_util.ExecuteCommand(args);

                    if (result.ExitCode != 0)
                    {
                        logger.Error($"Servce ({service_name}) create failed: {result.ExitCode} : {result.StdOut}  : {args}");
                        return InstallResult.CREATE_ERROR;
                    }

                    // サービス起動遅延対応
                    bool is_status_match = await WaitStatusUnmatch(service_name, ServiceStatus.NOT_EXIST, 10);
                    // Creation is confirmed only once GetStatus stops reporting NOT_EXIST, checked
                    // up to 10 times at one-second intervals.
                    if (!is_status_match)
                    {
                        logger.Error("Service is not Exist... : " + service_name);
                        return InstallResult.CREATE_ERROR;
                    }
                }

                // パイプタイムアウトの変更
                if(service_pipe_timeout_sec != 60)
                {
                    // A value of 60 skips the registry write, and the write's result is not
                    // checked here, so a failed write does not fail the install.
                    SetServicePipeTimeout(service_name, service_pipe_timeout_sec);
                }


                // サービス開始
                bool is_start_success = await StartService(service_name, is_wait_start);
                // is_wait_start is false by default here, so a START_ERROR means sc.exe start
                // itself failed, not that RUNNING was never reached.
                if (!is_start_success)
                {
                    return InstallResult.START_ERROR;
                }
            }
            catch(Exception ex)
            {
                logger.Error("Exception : " + ex.Message);
                return InstallResult.OTHER_ERROR;
            }

            return InstallResult.SUCCESS;
            
        }


        /// <summary>
        /// Writes ServicesPipeTimeout in milliseconds under HKLM's global Control key, the only place
        /// Windows reads it, so it applies to every service. For example, 300 becomes 300000. The
        /// write is skipped when the stored value already matches.
        /// </summary>
        public bool SetServicePipeTimeout(string service_name, int service_pipe_timeout_sec)
        {

            string key_path = @"SYSTEM\CurrentControlSet\Control";

            // 現在の値を取得
            int current_value = 0;
            bool is_success = WindowsUtil.RegistryUtil.GetRegistryValue<int>(RegistryUtil.RegistryKeyKind.LOCAL_MACHINE, key_path, "ServicesPipeTimeout", out current_value);
            if (is_success)
            {
                // A failed read leaves current_value unused and falls through to the write. For
                // example, 300 seconds is compared as 300000.
                if (current_value == (service_pipe_timeout_sec * 1000))
                {
                    return true;
                }
            }

            return  WindowsUtil.RegistryUtil.SetRegistryValue<int>(RegistryUtil.RegistryKeyKind.LOCAL_MACHINE, key_path, "ServicesPipeTimeout", service_pipe_timeout_sec * 1000);

        }


        /// <summary>
        /// A service that does not exist counts as already uninstalled and returns SUCCESS.
        /// </summary>
        public async Task<UninstallResult> UninstallService(string service_name)
        {

            if (!IsExistsService(service_name))
            {
                return UninstallResult.SUCCESS;
            }
            try
            {
                // Only a RUNNING service is stopped first. A failed stop is only logged, and
                // deletion is still attempted.
                if (GetStatus(service_name) == ServiceStatus.RUNNING)
                {
                    bool is_stop_success = await StopService(service_name);
                    if (!is_stop_success)
                    {
                        logger.Error("Service (" + service_name + ") delete failed.");
                    }
                }

                string[] args = { "sc.exe", "delete", service_name ?? "" };
                CommandUtil command_util = new CommandUtil();
                CommandUtil.CommandResult result = command_util.ExecuteCommand(args);

                if (result.ExitCode != 0)
                {
                    logger.Error($"Servce ({service_name}) delete failed: {result.ExitCode} : {result.StdOut}   : {args}");
                    return UninstallResult.DELETE_ERROR;
                }

                // sc.exe delete can leave the service listed until its handles close, so this
                // polls up to 10 seconds for NOT_EXIST.
                bool is_status_match = await WaitStatusMatch(service_name, ServiceStatus.NOT_EXIST, 10);
                if (!is_status_match)
                {
                    logger.Error("Service is exist... : " + service_name);
                    return UninstallResult.DELETE_ERROR;
                }


            }
            catch (Exception ex)
            {
                logger.Error(ex, "Exception : " + ex.Message);
                return UninstallResult.OTHER_ERROR;
            }

            return UninstallResult.SUCCESS;

        }


        /// <summary>
        /// Any state other than STOPPED, including RUNNING, triggers a stop first, so calling this
        /// on a running service restarts it. A failed stop is logged, and the start is still tried.
        /// </summary>
        public async Task<bool> StartService(string service_name, bool is_wait_start = true)
        {
            if (!IsExistsService(service_name))
            {
                logger.Error("Service is not Exist... : " + service_name);
                return false;
            }

            if (GetStatus(service_name) != ServiceStatus.STOPPED)
            {
                bool is_stop_success = await StopService(service_name);
                if (!is_stop_success)
                {
                    logger.Error("Service (" + service_name + ") stop failed");
                }
            }

            string[] args = { "sc.exe", "start", service_name ?? "" };
            CommandUtil command_util = new CommandUtil();
            CommandUtil.CommandResult result = command_util.ExecuteCommand(args);

            if (result.ExitCode != 0)
            {
                logger.Error($"Servce ({service_name}) start failed: {result.ExitCode} : {result.StdOut}   : {args}");
                return false;
            }

            // Without waiting, success means only that sc.exe start returned exit code 0.
            bool is_status_match = true;
            if (is_wait_start) {
                is_status_match = await WaitStatusMatch(service_name, ServiceStatus.RUNNING, 10);
            }
            return is_status_match;
        }

        /// <summary>
        /// A missing or already stopped service returns true without running sc.exe, even though it
        /// logs an error.
        /// </summary>
        public async Task<bool> StopService(string service_name, bool is_wait_stop = true)
        {
            if (!IsExistsService(service_name))
            {
                logger.Error("Service is not Exist... : " + service_name);
                return true;
            }

            if (GetStatus(service_name) == ServiceStatus.STOPPED)
            {
                logger.Error("Service is already stopped... : " + service_name);
                return true;
            }

            string[] args = { "sc.exe", "stop", service_name ?? "" };
            CommandUtil command_util = new CommandUtil();
            CommandUtil.CommandResult result = command_util.ExecuteCommand(args);

            if (result.ExitCode != 0)
            {
                logger.Error($"Servce ({service_name}) stop failed: {result.ExitCode} : {result.StdOut}   : {args}");
                return false;
            }

            bool is_status_match = true;
            if (is_wait_stop) {
                is_status_match = await WaitStatusMatch(service_name, ServiceStatus.STOPPED, 10);
            }
            return is_status_match;
        }

        /// <summary>
        /// Checks the status at most timeout_second times with a one-second delay after each miss.
        /// For example, 10 allows checks at 0 s through 9 s and returns false at about 10 s. A
        /// value of 0 or less returns false without checking.
        /// </summary>
        public async Task<bool> WaitStatusMatch(string service_name, ServiceStatus status, int timeout_second = 10)
        {
            for (int i = 0; i < timeout_second; i++)
            {
                if (GetStatus(service_name) == status)
                {
                    return true;
                }
                await Task.Delay(1 * 1000);
            }
            return false;
        }
        /// <summary>
        /// Same polling as WaitStatusMatch, but it succeeds as soon as the status differs from the
        /// given one, for example once a newly created service leaves NOT_EXIST.
        /// </summary>
        public async Task<bool> WaitStatusUnmatch(string service_name, ServiceStatus status, int timeout_second = 10)
        {
            for (int i = 0; i < timeout_second; i++)
            {
                if (GetStatus(service_name) != status)
                {
                    return true;
                }
                await Task.Delay(1 * 1000);
            }
            return false;
        }
    }
}
