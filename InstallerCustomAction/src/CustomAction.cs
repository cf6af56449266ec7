/*
 * Acts as an installer's command-line step: Main takes one semicolon-separated argument, checks
 * the action name and its parameter count, and returns an InstallerErrorKind value as the exit
 * code. For Install or Update it builds an InfluxInstallOption from the zip in the source
 * directory, the install directory, the data and WAL paths, two users and one database, then
 * awaits InfluxDBInstaller.Install. If that succeeds, it adds the install directory to the machine
 * Path if the directory is not already listed. Uninstall only checks its argument count and
 * returns success.
 */
using InstallerTools;
using System;
using System.IO;
using System.Threading.Tasks;
using Utility;
using static InstallerTools.InfluxDBInstaller;

namespace InstallerCustomAction
{
    public class CustomAction
    {
        private static Logger logger = new Logger();        
        /// <summary>
        /// Left false, DebugPrint prints nothing; when true, every message blocks until Enter is
        /// pressed.
        /// </summary>
        private static bool isDebug = false;

        private const string zipFileName = "influxdb-1.8.10_windows_amd64.zip";

        public const string adminUserName = "site_admin";
        public const string adminPassword = "<ADMIN_PASSWORD>";

        private const string readOnlyUserName = "ro_user";
        private const string readOnlyPassword = "<READONLY_PASSWORD>";

        /// <summary>
        /// Cast to int and returned from Main as the exit code: zero means success, and each
        /// failure has its own negative value.
        /// </summary>
        private enum InstallerErrorKind
        {
            INSTALL_OK = 0,             // 正常
            ARGS_LENGTH_NONE = -1,      // 引数がないか、個数が足らない
            ARGS_LENGTH_ERROR = -2,     // 引数の個数が合わない
            TARGET_ERROR = -3,          // インストーラディレクトリにソースファイル群がない
            DATA_PATH_ERROR = -4,       // インストール先ディレクトリ作成失敗
            INFLUX_INSTALL_ERROR = -5,  // インストール失敗
            UNKNOWN_ACTION_TYPE = -99,  // 不明なアクションタイプ
        }

        private static void DebugPrint(string msg)
        {
            if(isDebug)
            {
                Console.WriteLine(msg);                
                Console.ReadLine();
            }            
        }

        private static async Task<int> Main(string[] args)
        {
            // 入力パラメータ： [アクション];[ソースディレクトリ];[インストールディレクトリ];[データパス];[WALパス]
            if (args.Length != 1)
            {
                return (int)InstallerErrorKind.ARGS_LENGTH_NONE;
            }

            // Example: "\"Install;C:\\src\\;C:\\Prog;D:\\data;D:\\wal\"" loses its outer quotes
            // and splits into five parts.
            string[] prms = args[0].Trim('"').Split(';');

            for (int i = 0; i < prms.Length; i++)
            {
                prms[i] = prms[i].Trim();
                // Trailing backslashes are removed so later Path.Combine results and the Path
                // comparison see the same form, e.g. "C:\\src\\" becomes "C:\\src".
                prms[i] = prms[i].TrimEnd('\\');
            }

            // Split always returns at least one element, so prms[0] exists. An empty argument
            // gives "", which falls to the default case.
            string action_type = prms[0];

            try
            {
                // Install and Update share the installation steps below. Uninstall returns at once
                // without doing any work, though the finally block still logs.
                switch (action_type)
                {
                    case "Install":
                    case "Update":
                        {
                            if (prms.Length != 5)
                            {
                                DebugPrint(string.Format("Error{0}  requeire: 5   val: {1}", (int)InstallerErrorKind.ARGS_LENGTH_ERROR, prms.Length));
                                logger.Error(string.Format("Error : {0}  requeire: 5   val: {1}", InstallerErrorKind.ARGS_LENGTH_ERROR, prms.Length));
                                return (int)InstallerErrorKind.ARGS_LENGTH_ERROR;
                            }
                            break;
                        }
                    case "Uninstall":
                        {
                            if (prms.Length != 1)
                            {
                                DebugPrint(string.Format("Error{0}", (int)InstallerErrorKind.ARGS_LENGTH_ERROR));
                                logger.Error(string.Format("Error : {0}", InstallerErrorKind.ARGS_LENGTH_ERROR));
                                return (int)InstallerErrorKind.ARGS_LENGTH_ERROR;
                            }
                            return (int)InstallerErrorKind.INSTALL_OK;
                        }
                    default:
                        {
                            DebugPrint("Unknown action type : " + action_type);
                            logger.Error("Unknown action type : " + action_type);
                            return (int)InstallerErrorKind.UNKNOWN_ACTION_TYPE;
                        }
                }

                // Indexes 1 to 4 are valid here because only the five-part Install and Update case
                // reaches this point.
                string source_path = prms[1];

                string install_path = prms[2];

                string data_path = prms[3];

                string wal_path = prms[4];

                // A relative install path is resolved against the current directory, so the Path
                // entry added later is absolute.
                install_path = Path.GetFullPath(install_path);

                InfluxInstallOption influx_option = new InfluxInstallOption
                {
                    SourceZipPath = Path.Combine(source_path, zipFileName),
                    InstallParentPath = install_path,
                    InstallDirName = "influxdb",
                    ConfInfo = new InfluxConfInfo("<DATA_DIR>", data_path, "<CACHE_DIR>", wal_path)
                };

                // 特権ユーザーを追加
                InfluxUserInfo adminUserInfo = new InfluxUserInfo(adminUserName, adminPassword, true);                

                // 読み取り専用ユーザーを追加
                InfluxUserInfo readOnlyUserInfo = new InfluxUserInfo(readOnlyUserName, readOnlyPassword, false);

                // 読み取り権限を追加
                readOnlyUserInfo.ReadAccessDbNameForStandardUser.Add("fsd4150");

                // ユーザーの設定
                influx_option.UserInfoList.Add(adminUserInfo);
                influx_option.UserInfoList.Add(readOnlyUserInfo);

                // データベース構成の設定
                influx_option.DatabaseInfoList.Add(new InfluxDatabaseInfo(
                    db_name: "fsd4150",
                    duration_unit: DurationUnit.HOUR, // タイムユニット：時
                    duration: 0,    // 保存期間：無制限
                    shard_duration: 168));

                InfluxDBInstaller influx_installer = new InfluxDBInstaller(influx_option);
                InfluxInstallResult influx_result = await influx_installer.Install();
                // A failed result returns -5. An exception thrown by Install leaves Main after the
                // finally block runs, without returning a code.
                if (!influx_result.IsSuccess)
                {
                    DebugPrint(string.Format("Error{0}", (int)InstallerErrorKind.INFLUX_INSTALL_ERROR));
                    logger.Error(string.Format("Error : {0}", InstallerErrorKind.INFLUX_INSTALL_ERROR));
                    return (int)InstallerErrorKind.INFLUX_INSTALL_ERROR;
                }


                // Influxファイルを解凍してサービス登録まで終えていれば環境変数設定
                // 今回の新規-実行ファイルのパス取得
                string path = Path.Combine(influx_option.InstallParentPath, influx_option.InstallDirName);
                // 現在の環境変数を取得
                string currentPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);

                // 区切りからPathの配置取得（Influx配置したファイルのPathが既に登録されているか比較）
                if (Array.IndexOf(currentPath.Split(';'), path) < 0)
                {
                    // システム 環境変数PATHに設定
                    Environment.SetEnvironmentVariable(
                        "Path",
                        path + ";" + currentPath,
                        EnvironmentVariableTarget.Machine);                                
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the Uninstall return and the
                // error returns, so each run logs its end.
                DebugPrint(action_type + " End.");
                logger.Debug(action_type + " End.");
            }

            // Reached only after Install or Update completes and the Path step is done.
            return (int)InstallerErrorKind.INSTALL_OK;
        }
    }

}
