/*
 * Builds a minimal InfluxDB package in a temporary folder, runs InfluxDBInstaller on it, and
 * checks the result in three places: the installed config file, the Windows service status and the
 * answers of the influx command-line client. CustomActionOption describes one admin user, one
 * read-only user and one database, and AskServer logs in as that admin. The "services" collection
 * keeps this test from running alongside the other service tests, and finally always uninstalls
 * the service.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using InstallerCustomAction;
using InstallerTools;
using Utility;
using Xunit;
using static InstallerTools.InfluxDBInstaller;

namespace Tests
{
    [Collection("services")]
    public class InfluxDBInstallerTests
    {
        /// <summary>
        /// A fresh option is built for each call, so the second Install gets its own instance
        /// rather than one the first Install may have changed.
        /// </summary>
        private static InfluxInstallOption CustomActionOption(TestFolder folder)
        {
            // Each placeholder in ConfInfo is paired with a folder path; the config checks below
            // expect the data path with "/data" appended and the wal path as given.
            var option = new InfluxInstallOption
            {
                SourceZipPath = folder.Combine("source", "influxdb-1.8.10_windows_amd64.zip"),
                InstallParentPath = folder.Combine("install"),
                InstallDirName = "influxdb",
                ConfInfo = new InfluxConfInfo("<DATA_DIR>", folder.Combine("data"), "<CACHE_DIR>", folder.Combine("wal"))
            };
            // The false flag makes this a non-admin user; its only privilege is READ on fsd4150,
            // which the grants check below expects exactly.
            var read_only_user = new InfluxUserInfo("ro_user", "<READONLY_PASSWORD>", false);
            read_only_user.ReadAccessDbNameForStandardUser.Add("fsd4150");
            option.UserInfoList.Add(new InfluxUserInfo(CustomAction.adminUserName, CustomAction.adminPassword, true));
            option.UserInfoList.Add(read_only_user);
            // The retention policy check below expects these values to appear on autogen as 0s and
            // 168h0m0s.
            option.DatabaseInfoList.Add(new InfluxDatabaseInfo("fsd4150", DurationUnit.HOUR, 0, 168));
            return option;
        }

        private static string AskServer(string query)
        {
            // Csv output gives one comma-separated row per line, so the assertions can compare
            // exact strings; the password and query are wrapped in double quotes.
            string[] command = { "influx", "-format", "csv", "-username", CustomAction.adminUserName, "-password", "\"" + CustomAction.adminPassword + "\"", "-execute", "\"" + query + "\"" };
            // Carriage returns are dropped so the expected strings need only \n line ends.
            return new CommandUtil().ExecuteCommand(command).StdOut.Replace("\r", "");
        }

        [Fact]
        public async Task Install_RunsTheServerWithUsersDatabaseAndGrants()
        {
            using (var folder = new TestFolder())
            {
                // The stubs folder is four levels above the test output directory.
                string templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "influxdb");
                Directory.CreateDirectory(folder.Combine("package", "influxdb"));
                // The archive holds only an empty influxdb folder. The config, the service XML and
                // the service executable are placed beside the zip in source, and the checks below
                // rely on the installer taking them from there.
                TestFolder.Zip(folder.Combine("package", "influxdb"), folder.Combine("source", "influxdb-1.8.10_windows_amd64.zip"));
                File.Copy(Path.Combine(templates, "influxdb.conf"), folder.Combine("source", "influxdb.conf"));
                File.Copy(Path.Combine(templates, "influxdservice.xml"), folder.Combine("source", "influxdservice.xml"));
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceWrapper.exe"), folder.Combine("source", "influxdservice.exe"));
                try
                {
                    Assert.True((await new InfluxDBInstaller(CustomActionOption(folder)).Install()).IsSuccess);

                    string config = File.ReadAllText(folder.Combine("install", "influxdb", "influxdb.conf"));
                    Assert.Contains($"dir = \"{folder.Combine("data")}/data\"", config);
                    Assert.Contains($"wal-dir = \"{folder.Combine("wal")}\"", config);
                    Assert.Equal(WindowsServiceUtil.ServiceStatus.RUNNING, new WindowsServiceUtil().GetStatus("influxdservice"));
                    // After install, the value TestFolder.PipeTimeout reads is expected to be
                    // 300000.
                    Assert.Equal(300000, TestFolder.PipeTimeout());

                    Assert.Equal("user,admin\nsite_admin,true\nro_user,false\n", AskServer("SHOW USERS"));
                    Assert.Contains("databases,fsd4150\n", AskServer("SHOW DATABASES"));
                    Assert.Contains("autogen,0s,168h0m0s,1,true\n", AskServer("SHOW RETENTION POLICIES ON fsd4150"));
                    Assert.Equal("database,privilege\nfsd4150,READ\n", AskServer("SHOW GRANTS FOR ro_user"));

                    // Running Install again over an existing installation must also succeed.
                    Assert.True((await new InfluxDBInstaller(CustomActionOption(folder)).Install()).IsSuccess);
                }
                finally
                {
                    await new WindowsServiceUtil().UninstallService("influxdservice");
                }
            }
        }
    }
}
