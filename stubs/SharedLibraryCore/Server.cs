// Stands in for the host program's game server: the members the plug-in reads; no game server runs.
using SharedLibraryCore.Interfaces;

namespace SharedLibraryCore
{
    public class Server
    {
        public enum Game { IW4, T6 }

        public Server(IManager manager, string ip, int port, Game game, int clientNum) {
            Manager = manager;
            IP = ip;
            Port = port;
            GameName = game;
            ClientNum = clientNum;
        }

        public IManager Manager { get; }
        public string IP { get; }
        public int Port { get; }
        public Game GameName { get; }
        public int ClientNum { get; }
        public string Hostname => $"{GameName} server {IP}:{Port}";
        /// <summary>
        /// The id of this server's log: the digits of its IP followed by its port.
        /// </summary>
        public long EndPoint => long.Parse(IP.Replace(".", "") + Port);
        public ILogger Logger => Manager.GetLogger(EndPoint);
    }

    /// <summary>
    /// A parameter type only: the plug-in handles no events.
    /// </summary>
    public class GameEvent { }

    public static class Utilities
    {
        /// <summary>
        /// The game server is not rebuilt: the command is written to that server's log as it
        /// received it.
        /// </summary>
        public static Task ExecuteCommandAsync(Server server, string command) {
            server.Logger.WriteInfo($"Game command received: {command}");
            return Task.CompletedTask;
        }
    }
}
