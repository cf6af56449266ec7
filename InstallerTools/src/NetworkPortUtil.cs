/*
 * Adds and removes inbound Windows Firewall rules by running netsh advfirewall commands through
 * CommandUtil. A rule is identified by its name alone: adding first deletes every existing rule
 * with that name, so repeated calls replace the rule rather than duplicate it. Existence is judged
 * by a show command whose output must contain the name. Errors are written to the console and
 * reported as false instead of being thrown.
 */
using System;
using Utility;

namespace InstallerTools
{
    /// <summary>
    /// ネットワークポート関連のUtil
    /// </summary>
    public class NetworkPortUtil
    {
        private NetworkPortUtil()
        {
        }

        /// <summary>
        /// Either one rule allowing the given program on any port, or one TCP rule per port number,
        /// all sharing port_rule_name; when program_file_path is set, port_no_list is ignored.
        /// </summary>
        public static bool AddToFireWall(string port_rule_name, int[] port_no_list, string program_file_path = null)
        {
            try
            {
                // The old rule is deleted without a port list, which removes every rule with this
                // name before the new ones are added.
                if (IsExist(port_rule_name))
                {
                    if (!DeleteFromFireWall(port_rule_name))
                    {
                        Console.WriteLine("ポート削除エラー:" + port_rule_name);
                        return false;
                    }
                }

                CommandUtil command_util = new CommandUtil();

                if (program_file_path != null)
                {
                    string[] command = { "netsh", "advfirewall", "firewall", "add", "rule", "name=", port_rule_name, "dir=in", "action=allow", "program=", program_file_path, "enable=yes" };
                    CommandUtil.CommandResult command_result = command_util.ExecuteCommand(command);
                    if (command_result.ExitCode != 0)
                    {
                        Console.WriteLine("ポート追加エラー:" + port_rule_name + "　" + command_result.StdOut);
                        return false;
                    }
                }
                else
                {
                    // A failure partway through leaves the rules already added for earlier ports
                    // in place. A null list with no program path ends in the catch and returns
                    // false.
                    foreach(var port_no in port_no_list)
                    {
                        string[] command = { "netsh", "advfirewall", "firewall", "add", "rule", "name=", port_rule_name, "dir=in", "action=allow", "protocol=TCP", "localport=", string.Format("{0}", port_no) };
                        CommandUtil.CommandResult command_result = command_util.ExecuteCommand(command);
                        if (command_result.ExitCode != 0)
                        {
                            Console.WriteLine("ポート追加エラー:" + port_rule_name + "　" + command_result.StdOut);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("ポート追加エラー:{0} {1}", port_rule_name, ex));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs both a zero exit code and the name appearing in the output; a name that is a
        /// substring of another rule name's text can also match.
        /// </summary>
        private static bool IsExist(string port_rule_name)
        {
            string[] command = { "netsh", "advfirewall", "firewall", "show", "rule", "name=", port_rule_name, "dir=in" };
            CommandUtil.CommandResult command_result = new CommandUtil().ExecuteCommand(command);
            if (command_result.ExitCode == 0)
            {
                if (command_result.StdOut.Contains(port_rule_name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing rule counts as success with nothing deleted. With a port list, one delete is
        /// run for each port, matched by name, protocol and local port; without it, every rule with
        /// the name is deleted.
        /// </summary>
        public static bool DeleteFromFireWall(string port_rule_name, string protocol = "TCP", int[] port_no_list = null)
        {
            try
            {
                bool bExist = IsExist(port_rule_name);
                CommandUtil command_util = new CommandUtil();
                if (bExist)
                {
                    // Ports are deleted in order, and the first failure returns false, leaving
                    // rules for the remaining ports in place.
                    if (port_no_list != null)
                    {
                        foreach (var port_no in port_no_list)
                        {
                            if (bExist)
                            {
                                string[] command = { "netsh", "advfirewall", "firewall", "delete", "rule", "name=", port_rule_name, "protocol=", protocol, "localport=", string.Format("{0}", port_no) };
                                CommandUtil.CommandResult command_result = command_util.ExecuteCommand(command);
                                if (command_result.ExitCode != 0)
                                {
                                    Console.WriteLine("ポート削除エラー:" + port_rule_name + "　" + command_result.StdOut);
                                    return false;
                                }
                            }
                        }
                    }
                    else if (bExist)
                    {
                        string[] command = { "netsh", "advfirewall", "firewall", "delete", "rule", "name=", port_rule_name };
                        CommandUtil.CommandResult command_result = command_util.ExecuteCommand(command);
                        if (command_result.ExitCode != 0)
                        {
                            Console.WriteLine("ポート削除エラー:" + port_rule_name + "　" + command_result.StdOut);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("ポート削除エラー:{0} {1}", port_rule_name, ex));
                return false;
            }
            return true;
        }
    }
}
