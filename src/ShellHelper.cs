/*
 * Extension helpers that run shell commands and find facts about a game server's host process.
 * ExecuteOnShell picks cmd.exe on Windows or bash on Linux. It returns the captured standard
 * output once the process exits. getPID parses netstat output through those same shells, and
 * isLocal compares the server's address with this host's addresses. Job uses them to act only on
 * servers hosted on this machine.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using SharedLibraryCore;

namespace CMAN
{
    public static class ShellHelper
    {
        public static string ExecuteOnShell(this string cmd) {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                return CMD(cmd);
            } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                return Bash(cmd);
            } else {
                // Inside Job this exception reaches TryTick, which logs it and re-arms the timer.
                throw new PlatformNotSupportedException("Can only run commands on Windows or Linux!");
            }
        }

        /// <summary>
        /// Hands the command to bash as one argument, so bash alone splits it and reads its quotes.
        /// </summary>
        public static string Bash(this string cmd) {
            using var proc = new Process() {
                StartInfo = new ProcessStartInfo() {
                    FileName = "/bin/bash",
                    ArgumentList = { "-c", cmd },
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            proc.Start();
            // The output is read fully before waiting, so a child that fills the pipe buffer is
            // not left blocked with no reader.
            string result = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return result;
        }

        public static string CMD(this string cmd) {
            using var proc = new Process() {
                StartInfo = new ProcessStartInfo() {
                    FileName = "C:\\Windows\\System32\\cmd.exe",
                    Arguments = "/C \"" + cmd + '"',
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            proc.Start();
            string result = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return result;
        }
        public static int getPID(this Server server) {
            try {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    var result = int.Parse(CMD($"netstat -ano -p udp | find \"*:*\" |find \":{server.Port} \"").Split(" ", StringSplitOptions.RemoveEmptyEntries).Last().Trim());
                    server.Logger.WriteVerbose("GETPID result is " + result.ToString());
                    return result;
                } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                    // On Linux the last column looks like "1234/server", so only the text before
                    // the slash is parsed.
                    var result = int.Parse(Bash($"netstat -lnup | grep \":{server.Port} \"").Trim().Split(" ", StringSplitOptions.RemoveEmptyEntries).Last().Trim().Split('/').First());
                    server.Logger.WriteVerbose("GETPID result is " + result.ToString());
                    return result;
                }
            } catch (Exception) { }

            // Reached on any failure, such as no matching line or a token that does not parse, and
            // on other platforms.
            return -1;
        }

        public static bool isLocal(this Server server) {
            // A server is local when its IP string matches one of this host's resolved addresses,
            // loopback, or the manager's external address.
            var Hosts = Dns.GetHostAddresses(Dns.GetHostName()).ToList();
            Hosts.Add(IPAddress.Loopback);
            Hosts.Add(IPAddress.Parse(server.Manager.ExternalIPAddress));

            return Hosts.Where(x => x.ToString().Equals(server.IP)).FirstOrDefault() != null;
        }
    }
}
