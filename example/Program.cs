// Does the host program's part: creates the manager, its servers and the configuration handler
// factory over the current folder, then loads the real plug-in and runs until Ctrl+C.
using System.Net;
using System.Net.Sockets;
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;

var manager = new Manager();
manager.Servers.Add(new Server(manager, "127.0.0.1", 28960, Server.Game.IW4, 0));
manager.Servers.Add(new Server(manager, "127.0.0.1", 4976, Server.Game.T6, 4));
// Stands for the IW4 server's process, so the netstat PID lookup has a process to find.
using var iw4Process = new UdpClient(new IPEndPoint(IPAddress.Loopback, 28960));

IPlugin plugin = new CMAN.CMAN(new ConfigurationHandlerFactory(Directory.GetCurrentDirectory()));
await plugin.OnLoadAsync(manager);
await Task.Delay(Timeout.Infinite);
