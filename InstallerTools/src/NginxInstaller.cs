/*
 * Installs nginx as a Windows service from a zip archive and makes sure that service is running.
 * Install first calls InstallNginx, which deploys files only when the install folder is missing.
 * Before deploying, it removes any leftover service of the same name. Install then calls
 * StartService, which registers the service through the bundled service executable if needed,
 * raises the global pipe timeout, starts the service and polls until it reports running. Every
 * step logs its own error and reports failure as false rather than throwing, and the first false
 * stops the sequence.
 */
using System;
using System.Collections.Generic;
using Utility;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;

namespace InstallerTools
{
    /// <summary>
    /// One instance is bound to a single option object for its lifetime, and every path it uses is
    /// built from that object's InstallParentPath and InstallDirName.
    /// </summary>
    public class NginxInstaller
    {

        private NginxInstallOption installOption;
        private WindowsServiceUtil winServiceUtil;

        private readonly Logger logger = new Logger();


        private Dictionary<string, string> envPath = new Dictionary<string, string>();

        public class NginxInstallOption
        {
            public string SourceZipPath { get; set; }
            public string InstallParentPath { get; set; }
            public string InstallDirName { get; set; }

            public NginxInstallOption()
            {
                // Deploy rejects any zip whose first entry's top folder differs from this name, so
                // the archive must be packed under a folder with this name (by default "nginx").
                InstallDirName = "nginx";
            }


        }

        public class NginxInstallResult
        {
            public bool IsSuccess { get; set; }
        }


        public NginxInstaller(NginxInstallOption option)
        {
            installOption = option;
            winServiceUtil = new WindowsServiceUtil();
        }

        /// <summary>
        /// Only tests whether the install folder exists and does not inspect its contents, so an
        /// empty or partial folder still counts as installed and makes InstallNginx skip
        /// deployment.
        /// </summary>
        public bool CheckAlreadyInstall()
        {
            if(Directory.Exists(Path.Combine(installOption.InstallParentPath, installOption.InstallDirName)))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// The order matters: StartService looks for the service executable inside the deployed
        /// folder, so files must be in place before it runs.
        /// </summary>
        public async Task<NginxInstallResult> Install()
        {
            NginxInstallResult result = new NginxInstallResult();

            result.IsSuccess = await InstallNginx(installOption);
            if(!result.IsSuccess)
            {
                return result;
            }

            result.IsSuccess = await StartService(installOption);
            if(!result.IsSuccess)
            {
                return result;
            }


            return result;
        }
        private const string nginxConfFileName = "nginx.conf";
        private const string nginxServiceName = "nginx-service";
        private const string nginxServiceExeName = "nginx-service.exe";

        private async Task<bool> InstallNginx(NginxInstallOption option)
        {

            try
            {
                bool is_newinstall = false;

                // The check has to run before the CreateDirectory below, which creates only the
                // parent folder, so the result still reflects whether the install folder itself
                // existed.
                if (!CheckAlreadyInstall())
                {
                    is_newinstall = true;
                }

                // CreateDirectory does nothing if the folder already exists, and it makes sure the
                // extraction target is there.
                Directory.CreateDirectory(option.InstallParentPath);


                // 初回のみパラメータファイルをコピー

                if (is_newinstall)
                {
                    // A service left over from an earlier install is deleted first, so that
                    // StartService later sees NOT_EXIST and registers the service again against
                    // the freshly deployed executable.
                    if (winServiceUtil.IsExistsService(nginxServiceName)){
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
            catch(Exception ex)
            {
                logger.Error(ex);
                return false;
            }


            // When the folder already existed, nothing is copied or checked, and this still counts
            // as success, so Install goes straight on to starting the service.
            return true;

        }


        private bool Deploy(string source_zip_path, string install_parent_path, string install_dir_name)
        {
            try
            {
                if (!File.Exists(source_zip_path))
                {
                    logger.Error($"Zip file not found.: {source_zip_path}");
                    return false;
                }

                string zip_root_dir_name;
                using (ZipArchive zipArchive = ZipFile.OpenRead(source_zip_path))
                {
                    // Only the first entry is checked, because of the break below. An empty
                    // archive skips the check entirely and still gets extracted.
                    foreach(var item in zipArchive.Entries)
                    {
                        zip_root_dir_name = item.FullName.TrimEnd('/');
                        // For example, a first entry "nginx/conf/" trims to "nginx/conf", and its
                        // first segment "nginx" must equal install_dir_name exactly, including
                        // case.
                        if (zip_root_dir_name.Split('/')[0] != install_dir_name)
                        {
                            logger.Error($"Zip root folder is not {install_dir_name}.: {item.FullName}");
                            return false;
                        }
                        break;
                    }
                }

                // 解凍
                ZipFile.ExtractToDirectory(source_zip_path, install_parent_path);

                // nginx.confを指定パスにコピー
                var dest_dir_path = Path.Combine(install_parent_path, install_dir_name);
                // nginx.conf is read from the folder that holds the zip, not from the archive, and
                // it overwrites the extracted copy. If the zip path has no folder part,
                // GetDirectoryName yields an empty string, so the file is looked up relative to
                // the current directory.
                File.Copy(Path.Combine(Path.GetDirectoryName(source_zip_path) , nginxConfFileName), Path.Combine(dest_dir_path, nginxConfFileName), true);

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
                // サービス削除
                WindowsServiceUtil.UninstallResult result = await winServiceUtil.UninstallService(nginxServiceName);

                if (result != WindowsServiceUtil.UninstallResult.SUCCESS)
                {
                    logger.Error($"Cannot delete the service : {result}");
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
        /// Registers the service if needed, starts it, then waits up to 30 one-second polls for
        /// RUNNING. A missing service is installed, gets a 300-second pipe timeout (stored as
        /// 300000 ms) and is then started.
        /// </summary>
        private async Task<bool> StartService(NginxInstallOption option)
        {
            bool is_success = false;

            try
            {

                string nginx_install_path = Path.Combine(option.InstallParentPath, option.InstallDirName);
                string nginx_service_exe_path = Path.Combine(nginx_install_path, nginxServiceExeName);

                logger.Info("nginx service exe path: " + nginx_service_exe_path);

                // サービス開始
                WindowsServiceUtil.ServiceStatus current_status = winServiceUtil.GetStatus(nginxServiceName);


                // START_PENDING and RUNNING need no command. Every other existing state, such as
                // STOPPED or PAUSED, is sent a plain "start" by the service executable.
                switch (current_status)
                {
                    case WindowsServiceUtil.ServiceStatus.NOT_EXIST:
                        is_success = NginxServiceCommand(nginx_service_exe_path, "install");
                        if (is_success)
                        {
                            // 実行結果を見てパイプタイムアウトを設定する
                            is_success = winServiceUtil.SetServicePipeTimeout(nginxServiceName, 300);
                        }
                        // Start is attempted only if both the install command and the registry
                        // write succeeded.
                        if (is_success)
                        {
                            is_success = NginxServiceCommand(nginx_service_exe_path, "start");
                        }
                        break;
                    case WindowsServiceUtil.ServiceStatus.START_PENDING:
                    case WindowsServiceUtil.ServiceStatus.RUNNING:
                        is_success = true;
                        break;
                    default:
                        is_success = NginxServiceCommand(nginx_service_exe_path, "start");
                        break;
                }

                if (!is_success)
                {
                    logger.Error($"Filed to start service : {current_status}");
                    return false;
                }

                // This also covers the START_PENDING case, which was counted as success above, by
                // waiting until the service actually reaches RUNNING.
                is_success = await winServiceUtil.WaitStatusMatch(nginxServiceName, WindowsServiceUtil.ServiceStatus.RUNNING, 30);
                if (!is_success)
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
        /// Runs the service executable with a single verb argument such as "install" or "start".
        /// Only exit code 0 counts as success, and a null argument is passed as an empty string.
        /// </summary>
        private bool NginxServiceCommand(string nginx_service_exe, string execute_status)
        {
            string[] args = { nginx_service_exe ?? "",  execute_status ?? "" };
            var command_util = new CommandUtil();
            CommandUtil.CommandResult result = command_util.ExecuteCommand(args);

            if (result.ExitCode != 0)
            {
                logger.Error($"{result.ExitCode}");
                return false;
            }
            return true;

        }
        
    }
}
