using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Install removes a service named influxdservice before it deploys, and each service install sets the one
    // machine-wide pipe timeout, so the tests that install services run one at a time.
    [Collection("services")]
    public class CustomActionTests
    {
        private static Task<int> RunMain(params string[] args)
        {
            var main = typeof(InstallerCustomAction.CustomAction).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (Task<int>)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public async Task Main_ReturnsTheErrorKindOfEachRequest()
        {
            Assert.Equal(-1, await RunMain());
            Assert.Equal(-2, await RunMain("Install;a"));
            Assert.Equal(-2, await RunMain("Uninstall;x"));
            Assert.Equal(-99, await RunMain("Remove"));
            Assert.Equal(0, await RunMain("Uninstall"));

            string dir = Path.Combine(Path.GetTempPath(), "custom-action-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Assert.Equal(-5, await RunMain($"Install;{dir};{dir}/install;{dir}/data;{dir}/wal"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
