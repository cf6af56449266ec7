/*
 * Installs Grafana as a Windows service from a zip archive. Install runs two stages in order:
 * InstallGrafana deploys the archive when the target folder is missing, after uninstalling any
 * leftover service of the same name, and StartService then registers, starts and waits for the
 * service. Each stage logs and returns false instead of throwing, and Install stops at the first
 * false. The option object given to the constructor supplies every path, and CheckAlreadyInstall
 * reads it as well, so it must be filled in before any call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using Utility;

namespace InstallerTools
{
    public class GrafanaInstaller
    {
        /// <summary>
        /// Holds the inputs for one installation; the install folder is InstallParentPath joined
        /// with InstallDirName, and the zip's top folder must match InstallDirName.
        /// </summary>
        public class GrafanaInstallOption
        {
            public string SourceZipPath { get; set; }
            public string InstallParentPath { get; set; }
            // The name of the directory to create in the specified folder
            public string InstallDirName { get; set; }

            public GrafanaInstallOption()
            {
                InstallDirName = "grafana";
            }
        }

        public class GrafanaInstallResult
        {
            public bool IsSuccess { get; set; }
        }

        private readonly Logger logger = new Logger();

        private GrafanaInstallOption installOption;

        private WindowsServiceUtil winServiceUtil;

        private Dictionary<string, string> envPath = new Dictionary<string, string>();

        /// <summary>
        /// Must match the service name that the grafana-service executable registers, since status,
        /// uninstall and wait calls all look it up by this name.
        /// </summary>
        private const string grafanaServiceName = "grafana-service";
        
        /// <summary>
        /// Relative to the install folder, e.g. parent C:\tools with dir grafana gives
        /// C:\tools\grafana\bin\grafana-service.exe.
        /// </summary>
        private const string grafanaServiceExeName = @"bin\grafana-service.exe";

        public GrafanaInstaller(GrafanaInstallOption option)
        {
            installOption = option;

            winServiceUtil = new WindowsServiceUtil();
        }

        /// <summary>
        /// Only the folder's existence is tested, not its contents, so an empty or partial folder
        /// counts as installed and blocks redeployment.
        /// </summary>
        public bool CheckAlreadyInstall()
        {
            if (Directory.Exists(Path.Combine(installOption.InstallParentPath, installOption.InstallDirName)))
            {
                return true;
            }
            return false;
        }

        public async Task<GrafanaInstallResult> Install()
        {
            GrafanaInstallResult result = new GrafanaInstallResult();
            // The deploy stage must succeed first, because StartService runs the executable from
            // the deployed folder.
            result.IsSuccess = await InstallGrafana(installOption);
            if (!result.IsSuccess)
            {
                return result;
            }

            result.IsSuccess = await StartService(installOption);
            if (!result.IsSuccess)
            {
                return result;
            }

            return result;
        }

        private async Task<bool> InstallGrafana(GrafanaInstallOption option)
        {
            try
            {
                bool bInstall = false;
                // When the folder already exists, nothing is extracted or uninstalled, and the
                // existing files and service are reused as they are.
                if (!CheckAlreadyInstall())
                {
                    bInstall = true;
                }

                // Creates the parent folder so extraction has a destination; it does nothing if
                // the folder already exists.
                Directory.CreateDirectory(option.InstallParentPath);

                if (bInstall)
                {
                    // delete service
                    if (winServiceUtil.IsExistsService(grafanaServiceName))
                    {
                        if (!await DeleteService())
                        {
                            logger.Error("Failed");
                            return false;
                        }
                    }
                    if (!Deploy(option.SourceZipPath, option.InstallParentPath, option.InstallDirName))
                    {
                        logger.Error("Failed");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Extracts the archive into the parent folder, so the zip must hold a single top folder
        /// named install_dir_name; extraction then yields parent\install_dir_name.
        /// </summary>
        private bool Deploy(string source_zip_path, string install_parent_path, string install_dir_name)
        {
            try
            {
                if (!File.Exists(source_zip_path))
                {
                    logger.Error("Zip file not found.: " + source_zip_path);
                    return false;
                }

                using (ZipArchive archive = ZipFile.OpenRead(source_zip_path))
                {
                    // Only the first entry is inspected: e.g. "grafana/" or "grafana/bin/x.exe"
                    // trims and splits to "grafana" and passes. An archive with no entries skips
                    // the check.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName.TrimEnd('/').Split('/')[0] != install_dir_name)
                        {
                            logger.Error("Zip root folder is not " + install_dir_name + ".: " + entry.FullName);
                            return false;
                        }
                        break;
                    }
                }


                // Any IO error here, for example from an existing file, is caught below and turned
                // into false.
                ZipFile.ExtractToDirectory(source_zip_path, install_parent_path);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }
            return true;
        }

        private async Task<bool> DeleteService()
        {
            try
            {
                // Any result other than SUCCESS is reported with its enum name and stops the
                // installation.
                var result = await winServiceUtil.UninstallService(grafanaServiceName);
                if (result != WindowsServiceUtil.UninstallResult.SUCCESS)
                {
                    logger.Error("Cannot delete the service : " + string.Format("{0}", result));
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }
            return true;
        }

        private async Task<bool> StartService(GrafanaInstallOption option)
        {
            bool bStart = false;
            try
            {
                string grafanaServiceExe = Path.Combine(option.InstallParentPath, option.InstallDirName, grafanaServiceExeName);
                logger.Info("grafana service exe path: " + grafanaServiceExe);
                // The action depends on the current state: an unregistered service is installed
                // and then started, one already starting or running is left alone, and any other
                // state gets only a start command.
                var status = winServiceUtil.GetStatus(grafanaServiceName);
                switch (status)
                {
                    case WindowsServiceUtil.ServiceStatus.NOT_EXIST:
                        bStart = GrafanaServiceCommand(grafanaServiceExe, "install");

                        if (bStart)
                        {
                            // The pipe timeout is set between install and start, so the service
                            // must already be registered at this point.
                            bStart = winServiceUtil.SetServicePipeTimeout(grafanaServiceName, 300);
                        }

                        if (bStart)
                        {
                            bStart = GrafanaServiceCommand(grafanaServiceExe, "start");
                        }

                        break;
                    case WindowsServiceUtil.ServiceStatus.START_PENDING:
                    case WindowsServiceUtil.ServiceStatus.RUNNING:
                        bStart = true;
                        break;
                    default:
                        bStart = GrafanaServiceCommand(grafanaServiceExe, "start");
                        break;
                }

                if (!bStart)
                {
                    logger.Error("Filed to start service : " + string.Format("{0}", status));
                    return false;
                }

                // Starting is not enough on its own: the service must reach RUNNING within the
                // wait limit, or the install counts as failed.
                bStart = await winServiceUtil.WaitStatusMatch(grafanaServiceName, WindowsServiceUtil.ServiceStatus.RUNNING, 30);
                if (!bStart)
                {
                    logger.Error("Filed to wait service");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the service executable with one verb, such as install or start; only the exit code
        /// decides success, and a nonzero code is logged.
        /// </summary>
        private bool GrafanaServiceCommand(string grafana_service_exe, string execute_status)
        {
            string[] command = { grafana_service_exe, execute_status };
            var command_util = new CommandUtil();
            var result = command_util.ExecuteCommand(command);
            if (result.ExitCode != 0)
            {
                logger.Error(string.Format("{0}", result.ExitCode));
                return false;
            }

            return true;
        }

    }
}
