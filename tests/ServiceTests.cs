/*
 * Tests WindowsServiceUtil and the Grafana and Nginx installers with real Windows services. Each
 * service comes from a wrapper executable that TestFolder writes into a temporary folder. Every
 * test checks status through GetStatus and uninstalls in finally, so a failed assertion leaves no
 * service registered. The "services" collection keeps these tests from running in parallel with
 * each other or with the InfluxDB test.
 */
using System.IO;
using System.Threading.Tasks;
using InstallerTools;
using Xunit;
using static InstallerTools.WindowsServiceUtil;

namespace Tests
{
    [Collection("services")]
    public class ServiceTests
    {
        private readonly WindowsServiceUtil serviceUtil = new WindowsServiceUtil();

        [Fact]
        public async Task WindowsServiceUtil_InstallsStopsAndUninstalls()
        {
            const string name = "installer-test-service";
            using (var folder = new TestFolder())
            {
                string exe_path = folder.Combine("test-service.exe");
                // The wrapped command is "sleep 600", which keeps the service running for the
                // status checks.
                TestFolder.WriteServiceWrapper(exe_path, name, "sleep", "600");
                try
                {
                    Assert.Equal(InstallResult.SUCCESS, await serviceUtil.InstallService(name, exe_path, 120));
                    // The 120 given to InstallService comes back as 120000, that is, 120 × 1000;
                    // the installers in the later tests leave 300000.
                    Assert.Equal(120000, TestFolder.PipeTimeout());
                    Assert.Equal(ServiceStatus.RUNNING, serviceUtil.GetStatus(name));

                    Assert.True(await serviceUtil.StopService(name));
                    Assert.Equal(ServiceStatus.STOPPED, serviceUtil.GetStatus(name));

                    Assert.Equal(UninstallResult.SUCCESS, await serviceUtil.UninstallService(name));
                    Assert.Equal(ServiceStatus.NOT_EXIST, serviceUtil.GetStatus(name));
                    // Uninstalling a service that no longer exists still reports SUCCESS, so the
                    // finally cleanup can't fail on an already removed service.
                    Assert.Equal(UninstallResult.SUCCESS, await serviceUtil.UninstallService(name));
                    // Starting a service that doesn't exist returns false instead of throwing.
                    Assert.False(await serviceUtil.StartService(name));
                }
                finally
                {
                    await serviceUtil.UninstallService(name);
                }
            }
        }

        [Fact]
        public async Task GrafanaInstaller_InstallsOnceAndKeepsTheFiles()
        {
            const string name = "grafana-service";
            using (var folder = new TestFolder())
            {
                // With no zip at the source path, Install reports failure.
                var missing = new GrafanaInstaller(new GrafanaInstaller.GrafanaInstallOption
                {
                    SourceZipPath = folder.Combine("none", "grafana.zip"),
                    InstallParentPath = folder.Combine("missing")
                });
                Assert.False((await missing.Install()).IsSuccess);

                // The executable is placed under bin with the service's name; the installer is
                // expected to write grafana-service.xml beside it.
                TestFolder.WriteServiceWrapper(folder.Combine("package", "grafana", "bin", "grafana-service.exe"), name, "sleep", "600");
                TestFolder.Zip(folder.Combine("package", "grafana"), folder.Combine("source", "grafana.zip"));
                var installer = new GrafanaInstaller(new GrafanaInstaller.GrafanaInstallOption
                {
                    SourceZipPath = folder.Combine("source", "grafana.zip"),
                    InstallParentPath = folder.Combine("install")
                });
                try
                {
                    Assert.True((await installer.Install()).IsSuccess);
                    string xml_path = folder.Combine("install", "grafana", "bin", "grafana-service.xml");
                    Assert.True(File.Exists(xml_path));
                    Assert.Equal(ServiceStatus.RUNNING, serviceUtil.GetStatus(name));
                    Assert.Equal(300000, TestFolder.PipeTimeout());

                    Assert.True(installer.CheckAlreadyInstall());
                    // The marker proves that a second Install keeps the existing files instead of
                    // unpacking over them, while the service stays running.
                    File.AppendAllText(xml_path, "<!-- kept -->");
                    Assert.True((await installer.Install()).IsSuccess);
                    Assert.EndsWith("<!-- kept -->", File.ReadAllText(xml_path));
                    Assert.Equal(ServiceStatus.RUNNING, serviceUtil.GetStatus(name));
                }
                finally
                {
                    await serviceUtil.UninstallService(name);
                }
            }
        }

        [Fact]
        public async Task NginxInstaller_InstallsWithTheConfigBesideTheZip()
        {
            const string name = "nginx-service";
            using (var folder = new TestFolder())
            {
                TestFolder.WriteServiceWrapper(folder.Combine("package", "nginx", "nginx-service.exe"), name, "sleep", "600");
                File.WriteAllText(folder.Combine("package", "nginx", "nginx.conf"), "from the archive");
                TestFolder.Zip(folder.Combine("package", "nginx"), folder.Combine("source", "nginx.zip"));
                // The conf beside the zip must win over the one inside the archive, which the
                // content check after install confirms.
                File.WriteAllText(folder.Combine("source", "nginx.conf"), "from beside the zip");
                var installer = new NginxInstaller(new NginxInstaller.NginxInstallOption
                {
                    SourceZipPath = folder.Combine("source", "nginx.zip"),
                    InstallParentPath = folder.Combine("install")
                });
                try
                {
                    Assert.True((await installer.Install()).IsSuccess);
                    Assert.Equal("from beside the zip", File.ReadAllText(folder.Combine("install", "nginx", "nginx.conf")));
                    Assert.Equal(ServiceStatus.RUNNING, serviceUtil.GetStatus(name));
                }
                finally
                {
                    await serviceUtil.UninstallService(name);
                }
            }
        }
    }
}
