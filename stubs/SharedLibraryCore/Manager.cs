// Stands in for the host program's manager and its logs: it holds the servers and writes each log
// line, with its server id and level, to the console and to that log's Lines.
using System.Collections.Concurrent;
using System.Net;
using SharedLibraryCore.Interfaces;

namespace SharedLibraryCore
{
    public class Manager : IManager
    {
        private readonly ConcurrentDictionary<long, Logger> loggers = new ConcurrentDictionary<long, Logger>();

        public List<Server> Servers { get; } = new List<Server>();
        public string Version => "stand-in host";
        public string ExternalIPAddress { get; set; } = IPAddress.Loopback.ToString();

        public ILogger GetLogger(long serverId) => loggers.GetOrAdd(serverId, id => new Logger(id));

        public IList<Server> GetServers() => Servers;
    }

    public class Logger : ILogger
    {
        private readonly long serverId;

        public Logger(long serverId) {
            this.serverId = serverId;
        }

        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void WriteInfo(string msg) => Write("INFO", msg);
        public void WriteError(string msg) => Write("ERROR", msg);
        public void WriteVerbose(string msg) => Write("VERBOSE", msg);

        private void Write(string level, string msg) {
            var line = $"[{serverId}] {level} {msg}";
            Lines.Enqueue(line);
            Console.WriteLine(line);
        }
    }
}
