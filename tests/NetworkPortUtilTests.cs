/*
 * Exercises NetworkPortUtil's firewall rule changes and checks each one by reading the text netsh
 * prints for the rule's inbound entries, fetched again through CommandUtil after every change.
 */
using System.Text.RegularExpressions;
using InstallerTools;
using Utility;
using Xunit;

namespace Tests
{
    public class NetworkPortUtilTests
    {
        private static string ShowRule(string name)
        {
            // CommandUtil joins these with single spaces, so the rule name reaches netsh as its
            // own word after "name=".
            string[] command = { "netsh", "advfirewall", "firewall", "show", "rule", "name=", name, "dir=in" };
            return new CommandUtil().ExecuteCommand(command).StdOut;
        }

        [Fact]
        public void PortRules_AreAddedReplacedAndDeletedByPort()
        {
            const string name = "installer-test-ports";
            try
            {
                Assert.True(NetworkPortUtil.AddToFireWall(name, new[] { 8086, 3000 }));
                Assert.Contains("LocalPort: 8086", ShowRule(name));
                Assert.Contains("LocalPort: 3000", ShowRule(name));

                // Deleting by protocol and port removes only 3000, leaving 8086 in place.
                Assert.True(NetworkPortUtil.DeleteFromFireWall(name, "TCP", new[] { 3000 }));
                Assert.Contains("LocalPort: 8086", ShowRule(name));
                Assert.DoesNotContain("LocalPort: 3000", ShowRule(name));

                Assert.True(NetworkPortUtil.AddToFireWall(name, new[] { 80 }));
                // The trailing newline stops "LocalPort: 8086" from matching as "80"; adding again
                // replaces the earlier ports rather than adding to them.
                Assert.Contains("LocalPort: 80\n", ShowRule(name));
                Assert.DoesNotContain("LocalPort: 8086", ShowRule(name));
            }
            finally
            {
                // Deleting by name alone clears whatever is left, even after a failed assertion.
                NetworkPortUtil.DeleteFromFireWall(name);
            }
        }

        [Fact]
        public void ProgramRule_IsOneRule_AndAMissingNameDeletesWithoutError()
        {
            const string name = "installer-test-program";
            try
            {
                Assert.True(NetworkPortUtil.AddToFireWall(name, null, "/opt/server/server.exe"));
                string shown = ShowRule(name);
                // Counting "Rule Name:" headers shows that a program rule is a single rule.
                Assert.Single(Regex.Matches(shown, "Rule Name:"));
                Assert.Contains("Program: /opt/server/server.exe", shown);

                Assert.True(NetworkPortUtil.DeleteFromFireWall("installer-test-no-such-rule"));
            }
            finally
            {
                NetworkPortUtil.DeleteFromFireWall(name);
            }
        }
    }
}
