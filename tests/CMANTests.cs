using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NCrontab;
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using Xunit;

/// <summary>
/// Each test loads the real plug-in as the example does: a Manager with its servers, the
/// configuration factory over the test's own folder, then OnLoadAsync.
/// </summary>
public class CMANTests
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly Manager manager = new Manager();

    private string Stored => Path.Combine(folder, "Configuration", "CronManager.json");

    private Server AddServer(string ip, int port, Server.Game game, int clientNum) {
        var server = new Server(manager, ip, port, game, clientNum);
        manager.Servers.Add(server);
        return server;
    }

    /// <summary>
    /// Stores the given jobs, if any, as CronManager.json, then loads the plug-in.
    /// </summary>
    private Task Load(params string[] jobs) {
        if (jobs.Length > 0) {
            Directory.CreateDirectory(Path.GetDirectoryName(Stored));
            File.WriteAllText(Stored, $"{{\"CronJobs\": [{string.Join(",", jobs)}]}}");
        }
        IPlugin plugin = new CMAN.CMAN(new ConfigurationHandlerFactory(folder));
        return plugin.OnLoadAsync(manager);
    }

    private static string Job(string cron, string command, bool ignorePlayers, string game) =>
        JsonSerializer.Serialize(new { cron, command, ignorePlayers, game });

    private IEnumerable<string> Log(long serverId) => ((Logger)manager.GetLogger(serverId)).Lines;

    private int Received(Server server, string command) =>
        Log(server.EndPoint).Count(line => line.EndsWith("Game command received: " + command));

    private static void WaitFor(Func<bool> condition) {
        var until = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < until) {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    [Fact]
    public async Task FirstStartSavesAndLoadsTheDefaultJobs() {
        await Load();

        var stored = File.ReadAllText(Stored);
        Assert.Contains("\"command\": \"say \\\"TEST\\\"\"", stored);
        Assert.Contains("\"game\": \"IW4\"", stored);
        Assert.Contains("[0] INFO Got 3 Jobs!", Log(0));
        Assert.Equal(3, Log(0).Count(line => line.Contains("Loading job")));
    }

    [Fact]
    public async Task GameCommandReachesServersOfItsGameWithoutClientsUnlessPlayersAreIgnored() {
        var empty = AddServer("127.0.0.1", 1, Server.Game.IW4, 0);
        var full = AddServer("127.0.0.1", 2, Server.Game.IW4, 4);
        var otherGame = AddServer("127.0.0.1", 3, Server.Game.T6, 0);

        await Load(Job("* * * * * *", "say empty", false, "IW4"), Job("* * * * * *", "say any", true, "IW4"));

        // Two ticks of each job, so the timers re-armed after the first.
        WaitFor(() => Received(empty, "say empty") >= 2 && Received(full, "say any") >= 2);
        Assert.True(Received(empty, "say any") >= 2);
        Assert.Equal(0, Received(full, "say empty"));
        Assert.Empty(Log(otherGame.EndPoint));
    }

    [Fact]
    public async Task ShellCommandRunsOnlyForServersOnThisMachine() {
        // A documentation address that is not this machine's; nothing is sent to it.
        var remote = AddServer("192.0.2.1", 1, Server.Game.IW4, 0);
        var local = AddServer("127.0.0.1", 1, Server.Game.IW4, 0);

        // The quoted words reach bash as they are written, spaces and all.
        await Load(Job("* * * * * *", "!!echo \"shell  $((6*7))\"", true, null));

        WaitFor(() => Log(local.EndPoint).Any(line => line.EndsWith("INFO shell  42\n")));
        Assert.Contains(Log(0), line => line.EndsWith("INFO shell  42\n"));
        Assert.DoesNotContain(Log(remote.EndPoint), line => line.Contains("shell  42"));
    }

    [Fact]
    public async Task UnknownBuiltInCommandLogsAnError() {
        AddServer("127.0.0.1", 1, Server.Game.IW4, 0);

        await Load(Job("* * * * * *", "@reboot", true, null));

        WaitFor(() => Log(0).Contains("[0] ERROR Unkown built in command $reboot"));
    }

    [Fact]
    public async Task ProcessInfoNamesTheProcessHoldingTheServerPort() {
        // Another process holds a longer port that starts with the server port's digits.
        using var other = Process.Start(new ProcessStartInfo("perl", ["-MIO::Socket::IP", "-e",
            "$s = IO::Socket::IP->new(LocalHost => '::1', Proto => 'udp') or die; $| = 1; print $s->sockport, qq(\\n); sleep 60"]) {
            RedirectStandardOutput = true
        });
        var serverPort = int.Parse(other.StandardOutput.ReadLine()) / 10;
        // The test's own process stands for the game server's, holding its UDP port.
        using var gameServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, serverPort));
        AddServer("127.0.0.1", serverPort, Server.Game.IW4, 0);

        try {
            await Load(Job("* * * * * *", "@processinfo", true, null));

            WaitFor(() => Log(0).Any(line => line.EndsWith($"has PID {Environment.ProcessId}")));
            Assert.DoesNotContain(Log(0), line => line.EndsWith($"has PID {other.Id}"));
        } finally {
            other.Kill();
        }
    }

    [Fact]
    public async Task FailedTickIsLoggedAndTheJobFiresAgain() {
        // A host that has not learned its external address makes the local check throw.
        manager.ExternalIPAddress = null;
        AddServer("127.0.0.1", 1, Server.Game.IW4, 0);

        await Load(Job("* * * * * *", "@processinfo", true, null));

        WaitFor(() => Log(0).Count(line => line.StartsWith("[0] ERROR *TICK* failed")) >= 2);
    }

    [Fact]
    public async Task PatternWithoutSecondsThrowsAtLoad() {
        await Assert.ThrowsAsync<CrontabException>(() => Load(Job("30 5 * * *", "quit", true, null)));
    }
}
