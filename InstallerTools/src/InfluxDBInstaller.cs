/*
 * Installs InfluxDB as a Windows service and then provisions users, databases and retention
 * policies through the influx command-line client. Install runs three stages in order, stopping at
 * the first false: InstallInfluxDB extracts the zip and places the service wrapper and a generated
 * config, StartService registers and starts the service, and CreateUserAndDatabase issues one
 * query per command-line run. The config is produced by replacing keyword strings in a Shift_JIS
 * template that sits next to the zip. Every stage logs errors and returns false instead of
 * throwing. The instance keeps state between commands, namely the retry flag and the environment
 * map, so each instance handles a single Install call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using Utility;

namespace InstallerTools
{
    public class InfluxDBInstaller
    {
        public class InfluxInstallOption
        {
            public string SourceZipPath { get; set; }
            public string InstallParentPath { get; set; }
            // フォルダ配下に作成するディレクトリ名
            public string InstallDirName { get; set; }
            /// <summary>
            /// Supplies the placeholder strings to look for in the config template and the folder
            /// paths that replace them.
            /// </summary>
            public InfluxConfInfo ConfInfo { get; set; }
            // [users]
            public List<InfluxUserInfo> UserInfoList { get; set; }
            // [[database]]
            public List<InfluxDatabaseInfo> DatabaseInfoList { get; set; }

            public InfluxInstallOption()
            {
                InstallDirName = "influxdb";
                UserInfoList = new List<InfluxUserInfo>();
                DatabaseInfoList = new List<InfluxDatabaseInfo>();
            }
        }

        public class InfluxInstallResult
        {
            public bool IsSuccess { get; set; }
        }

        /// <summary>
        /// One account to create; its password is escaped before being embedded in the CREATE USER
        /// query.
        /// </summary>
        public class InfluxUserInfo
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public bool IsAdmin { get; set; }
            public List<string> ReadAccessDbNameForStandardUser { get; set; }  // Administratorでない場合だけ参照

            public InfluxUserInfo(string user_name, string password, bool is_admin)
            {
                UserName = user_name;
                Password = password;
                IsAdmin = is_admin;
                ReadAccessDbNameForStandardUser = new List<string>();
            }
        }

        public class InfluxConfInfo
        {
            public string DataDirKeyword { get; set; }
            public string DataDirPath { get; set; }
            public string CacheDirKeyword { get; set; }
            public string CacheDirPath { get; set; }

            public InfluxConfInfo(string data_dir_keyword, string data_dir_path, string cache_dir_keyword, string cache_dir_path)
            {
                DataDirKeyword = data_dir_keyword;
                DataDirPath = data_dir_path;
                CacheDirKeyword = cache_dir_keyword;
                CacheDirPath = cache_dir_path;
            }
        }

        /// <summary>
        /// Chooses the retention suffix: HOUR gives "h", DAY gives "d", and INFINITY gives INF
        /// while ignoring the number.
        /// </summary>
        public enum DurationUnit
        {
            HOUR,
            DAY,
            INFINITY
        }

        public class InfluxDatabaseInfo
        {
            public string DatabaseName { get; set; }
            public DurationUnit RetentionPolicyDurationUnit { get; set; }
            public int RetentionPolicyDuration { get; set; }
            /// <summary>
            /// Always counted in hours when turned into the SHARD DURATION clause, whatever
            /// RetentionPolicyDurationUnit is.
            /// </summary>
            public int ShardRetentionPolicyDuration { get; set; }
            public InfluxDatabaseInfo(string db_name, DurationUnit duration_unit, int duration, int shard_duration)
            {
                DatabaseName = db_name;
                RetentionPolicyDurationUnit = duration_unit;
                RetentionPolicyDuration = duration;
                ShardRetentionPolicyDuration = shard_duration;
            }
        }

        private readonly Logger logger = new Logger();


        private InfluxInstallOption installOption;

        private WindowsServiceUtil winServiceUtil;

        /// <summary>
        /// Files copied from the zip's own folder into the install folder after extraction; the
        /// config entry is rewritten rather than copied.
        /// </summary>
        private List<string> influxCopyFiles = new List<string>()
        {
            influxConfFileName,
            influxServiceExeName,
            "influxdservice.xml"
        };

        /// <summary>
        /// Passed with every influx client run; CreateUserAndDatabase adds the quoted install path
        /// under "path".
        /// </summary>
        private Dictionary<string, string> envPath = new Dictionary<string, string>();


        const string influxConfFileName = "influxdb.conf";
        const string influxServiceName = "influxdservice";
        const string influxServiceExeName = "influxdservice.exe";

        /// <summary>
        /// Cleared after the first client run, so only that first run gets retries.
        /// </summary>
        private bool isFirstInfluxCommand = true;


        public InfluxDBInstaller(InfluxInstallOption option)
        {
            installOption = option;

            winServiceUtil = new WindowsServiceUtil();
        }

        public bool CheckAlreadyInstall()
        {
            if (Directory.Exists(Path.Combine(installOption.InstallParentPath, installOption.InstallDirName)))
            {
                return true;
            }
            return false;
        }

        public async Task<InfluxInstallResult> Install()
        {
            InfluxInstallResult result = new InfluxInstallResult();
            result.IsSuccess = await InstallInfluxDB(installOption);
            if (!result.IsSuccess)
            {
                return result;
            }

            result.IsSuccess = await StartService(installOption);
            if (!result.IsSuccess)
            {
                return result;
            }

            var path = Path.Combine(installOption.InstallParentPath, installOption.InstallDirName);
            // The client is named by file name only and is located through the path entry placed
            // in envPath.
            result.IsSuccess = await CreateUserAndDatabase(path, "influx.exe", installOption.UserInfoList, installOption.DatabaseInfoList);
            if (!result.IsSuccess)
            {
                return result;
            }

            return result;
        }

        private async Task<bool> InstallInfluxDB(InfluxInstallOption option)
        {
            try
            {
                bool bInstall = false;
                // An existing install folder skips uninstalling, extraction and config generation,
                // so a changed ConfInfo has no effect on a second run.
                if (!CheckAlreadyInstall())
                {
                    bInstall = true;
                }

                Directory.CreateDirectory(option.InstallParentPath);

                if (bInstall)
                {
                    // delete service
                    if (winServiceUtil.IsExistsService(influxServiceName))
                    {
                        // Removing the leftover service first makes StartService find NOT_EXIST
                        // and register the service from the freshly extracted folder.
                        if (!await DeleteService())
                        {
                            logger.Error("Failed");
                            return false;
                        }
                    }
                    if (!Deploy(option.SourceZipPath, option.InstallParentPath, option.InstallDirName, option.ConfInfo))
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

        private bool Deploy(string source_zip_path, string install_parent_path, string install_dir_name, InfluxConfInfo influx_conf_info)
        {
            try
            {
                if (!File.Exists(source_zip_path))
                {
                    logger.Error("Zip file not found.: " + source_zip_path);
                    return false;
                }

                using(ZipArchive archive = ZipFile.OpenRead(source_zip_path))
                {
                    // Only the first archive entry's top folder is compared with install_dir_name;
                    // an empty archive passes this check.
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

                

                ZipFile.ExtractToDirectory(source_zip_path, install_parent_path);

                // influxdb.conf,　influxdservice.exe,　influxdservice.xml を配置
                var target_dir = Path.Combine(install_parent_path, install_dir_name);
                // The three extra files are read from the folder that holds the zip, so they must
                // ship alongside it.
                var basedir = Path.GetDirectoryName(source_zip_path);

                bool bCreateConfig = false;
                // influxdb.conf の編集
                foreach(var file_name in influxCopyFiles)
                {
                    if (file_name == influxConfFileName)
                    {
                        var createfilepath = Path.Combine(target_dir, influxConfFileName);
                        // The config result is kept and checked after the loop, so the remaining
                        // files are still copied even when config creation fails.
                        bCreateConfig = CreateConfig(Path.Combine(basedir, file_name), createfilepath, influx_conf_info);
                        continue;
                    }

                    // Overwrites the copy extracted from the archive, if any, with the file from
                    // beside the zip.
                    File.Copy(Path.Combine(basedir, file_name), Path.Combine(target_dir, file_name), true);
                }

                // A false config result ends the deploy without a separate log line here, since
                // CreateConfig has already logged its exception.
                if (!bCreateConfig)
                {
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

        private async Task<bool> DeleteService()
        {
            try
            {
                var result = await winServiceUtil.UninstallService(influxServiceName);
                if (result != WindowsServiceUtil.UninstallResult.SUCCESS)
                {
                    logger.Error("Cannot delete the service : " + string.Format("{0}",result));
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

        private bool CreateConfig(string source_path, string conf_file_path, InfluxConfInfo influx_conf_info)
        {
            try
            {
                // Registering the code-pages provider is needed on .NET Core before
                // GetEncoding("shift_jis") can be used; repeated registration causes no error.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                string contents = "";
                // 一度変数に読み込んで文字列を置換する
                using (StreamReader reader = new StreamReader(source_path, System.Text.Encoding.GetEncoding("shift_jis")))
                {
                    contents = reader.ReadToEnd();
                    // Backslashes in the paths are doubled before insertion, so a double-quoted
                    // config string keeps them literal: C:\data becomes C:\\data in the file.
                    contents =
                        contents.Replace(influx_conf_info.DataDirKeyword, influx_conf_info.DataDirPath.Replace(@"\", @"\\")).
                        Replace(influx_conf_info.CacheDirKeyword, influx_conf_info.CacheDirPath.Replace(@"\", @"\\"));

                    // The writer truncates the target, and opening it while the reader is still
                    // open means the source and target paths must differ.
                    using(StreamWriter sw = new StreamWriter(conf_file_path, false, System.Text.Encoding.GetEncoding("shift_jis")))
                    {
                        sw.Write(contents);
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

        private async Task<bool> StartService(InfluxInstallOption option)
        {
            bool bStart = false;
            try
            {
                string influxServiceExe = Path.Combine(option.InstallParentPath, option.InstallDirName, influxServiceExeName);
                // Same state handling as the Grafana installer: install, set the pipe timeout and
                // start when absent; do nothing when starting or running; otherwise only start.
                var status = winServiceUtil.GetStatus(influxServiceName);
                switch (status)
                {
                    case WindowsServiceUtil.ServiceStatus.NOT_EXIST:
                        bStart = InfluxServiceCommand(influxServiceExe, "install");

                        if(bStart)
                        {
                            bStart = winServiceUtil.SetServicePipeTimeout(influxServiceName, 300);
                        }

                        if (bStart)
                        {
                            bStart = InfluxServiceCommand(influxServiceExe, "start");
                        }

                        break;
                    case WindowsServiceUtil.ServiceStatus.START_PENDING:
                    case WindowsServiceUtil.ServiceStatus.RUNNING:
                        bStart = true;
                        break;
                    default:
                        bStart = InfluxServiceCommand(influxServiceExe, "start");
                        break;
                }

                if (!bStart)
                {
                    logger.Error("Filed to start service : " + string.Format("{0}", status));
                    return false;
                }

                // The service has to reach RUNNING before the provisioning queries can connect, so
                // a timeout here aborts the whole install.
                bStart = await winServiceUtil.WaitStatusMatch(influxServiceName, WindowsServiceUtil.ServiceStatus.RUNNING, 30);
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

        private async Task<bool> CreateUserAndDatabase(
            string install_path, 
            string influx_exe_name,
            List<InfluxUserInfo> user_infos,
            List<InfluxDatabaseInfo> db_infos)
        {
            bool bSetup = false;
            // Dictionary.Add throws on a duplicate key, so this method can run only once per
            // instance.
            envPath.Add("path", "\"" + install_path + "\"");

            // Stays empty when no user is an admin, and the queries then run without credentials.
            string[] auth_info = { };

            // ユーザーを作成 (Administorユーザーがあれば、認証が必要 Administoユーザーが１ユーザー前提)
            foreach (var user_info in user_infos)
            {
                // The first admin in the list supplies the credentials appended to every later
                // command, including the one that creates that admin.
                if (user_info.IsAdmin)
                {
                    auth_info = new string[] { "-username", "\"" + user_info.UserName + "\"", "-password", "\"" + user_info.Password + "\"" };
                    break;
                }
            }

            // ユーザーを作成
            foreach (var user_info in user_infos)
            {
                string with_all_privileges = "";
                if (user_info.IsAdmin)
                {
                    with_all_privileges = " WITH ALL PRIVILEGES";
                }

                // The whole query is one quoted argument; e.g. user reader with password it's
                // gives "CREATE USER reader WITH PASSWORD 'it\'s'". User names are inserted
                // unescaped.
                string[] command = { influx_exe_name, "-execute", "\"CREATE USER " + user_info.UserName + " WITH PASSWORD \'" + EscapeInfluxString(user_info.Password) + "\'" + with_all_privileges + "\"" };
                bSetup = await ExecuteInfluxCommand(command, auth_info);
                if (!bSetup)
                {
                    logger.Error("Faild to create influx user.");
                    return bSetup;
                }
            }

            // テーブルを作成
            foreach (var db_info in db_infos)
            {
                // Each database is created and its default autogen policy altered before the next
                // database is handled; a failure leaves earlier databases in place.
                string[] command = { influx_exe_name, "-execute", "\"CREATE DATABASE " + db_info.DatabaseName + " \"" };
                bSetup = await ExecuteInfluxCommand(command, auth_info);
                if (!bSetup)
                {
                    logger.Error("Faild to create influx database. " + db_info.DatabaseName);
                    return bSetup;
                }

                // Duration情報を文字列にフォーマット
                string duration_info_string = CreateDurationInfoString(db_info);
                // ShardDurationを文字列にフォーマット
                string create_shard_duration_string = Utility.StringUtil.Connect(db_info.ShardRetentionPolicyDuration.ToString(), "h");

                // E.g. DAY with 30 and shard 24 gives ALTER RETENTION POLICY "autogen" ON
                // "metrics" DURATION 30d SHARD DURATION 24h for a database named metrics.
                string[] command2 = { influx_exe_name, "-execute", "\"ALTER RETENTION POLICY \"autogen\" ON \"" + db_info.DatabaseName + "\" DURATION " + duration_info_string + " SHARD DURATION " + create_shard_duration_string + "\"" };
                bSetup = await ExecuteInfluxCommand(command2, auth_info);
                if (!bSetup)
                {
                    logger.Error("Faild to alter influx retention policy. " + db_info.DatabaseName);
                    return bSetup;
                }
            }

            // Administratorでない場合は、ユーザーにテーブルの参照権限を付与する
            foreach (var user_info in user_infos)
            {
                // This loop goes through every user, admin or not, and issues one GRANT READ per
                // listed database name; grants run after the databases exist.
                foreach (var access_db_name in user_info.ReadAccessDbNameForStandardUser)
                {
                    string[] command = { influx_exe_name, "-execute", "\"GRANT READ ON " + access_db_name + " TO " + user_info.UserName + "\"" };
                    bSetup = await ExecuteInfluxCommand(command, auth_info);
                    if (!bSetup)
                    {
                        logger.Error("Faild to influx Grant read. " + access_db_name);
                        return bSetup;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Null is returned unchanged. Backslashes are doubled before quotes are escaped, because
        /// the reverse order would double the backslash just added: "it's" must become "it\'s", not
        /// "it\\'s".
        /// </summary>
        private static string EscapeInfluxString(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        private bool InfluxServiceCommand(string influx_service_exe, string execute_status)
        {
            string[] command = { influx_service_exe, execute_status };
            var command_util = new CommandUtil();
            var result = command_util.ExecuteCommand(command);
            if (result.ExitCode != 0)
            {
                logger.Error(string.Format("{0}", result.ExitCode));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends auth_info to the command as extra arguments. Array.Resize replaces the local
        /// array, so the caller's array is left unchanged.
        /// </summary>
        private async Task<bool> ExecuteInfluxCommand(string[] command, string[] auth_info)
        {
            var command_util = new CommandUtil();
            CommandUtil.CommandResult result = new CommandUtil.CommandResult();

            if (auth_info.Length != 0)
            {
                var command_length = command.Length;
                Array.Resize(ref command, command_length + auth_info.Length);
                Array.Copy(auth_info, 0, command, command_length, auth_info.Length);
            }

            int retry_count = 0;
            // Only the first client run of the instance retries: up to 11 attempts spaced 1000 ms
            // apart. Every later run gets a single attempt.
            if (isFirstInfluxCommand)
            {
                retry_count = 10;
            }

            while (true)
            {
                result = command_util.ExecuteCommand(command, envPath);
                if (result.ExitCode == 0)
                { 
                    break;
                }

                if (retry_count == 0)
                {
                    break;
                }
                --retry_count;

                await Task.Delay(1000);
            }
            // Cleared whether or not the first run succeeded, so a failing first command uses up
            // the retries.
            isFirstInfluxCommand = false;

            if (result.ExitCode != 0)
            {
                logger.Error(string.Format("{0}", result.ExitCode));
                return false;
            }

            return true;
        }

        /// <summary>
        /// E.g. HOUR with 12 gives the parts "12" and "h"; an enum value outside the three cases
        /// yields an empty string.
        /// </summary>
        private string CreateDurationInfoString(InfluxDatabaseInfo db_info)
        {
            string duration_info_string = "";

            // Duration
            int duration = db_info.RetentionPolicyDuration;

            // DurationのUnit
            switch (db_info.RetentionPolicyDurationUnit)
            {
                case DurationUnit.INFINITY:
                    duration_info_string = "INF";
                    break;
                case DurationUnit.DAY:
                    duration_info_string = Utility.StringUtil.Connect(duration.ToString(), "d");
                    break;
                case DurationUnit.HOUR:
                    duration_info_string = Utility.StringUtil.Connect(duration.ToString(), "h");
                    break;
                default:
                    break;
            }

            return duration_info_string;
        }

        /// <summary>
        /// Tries to open the file for writing once per second and returns true on the first
        /// success. A timeout of zero or less returns false at once, and each failed open, whatever
        /// its cause, counts as one second.
        /// </summary>
        private async Task<bool> WaitFileWriteCheck(string filePath, int timeout_second)
        {
            int retry = 0;
            while (retry < timeout_second)
            {
                try
                {
                    using (File.Open(filePath, FileMode.Open, FileAccess.Write))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    //Still writing the file, sleep for 1 second and try again.
                }

                await Task.Delay(1000);
                ++retry;
            }
            return false;
        }
    }
}
