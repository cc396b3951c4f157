// Stands in for the host program's API: the interfaces the plug-in calls, called members only.
using SharedLibraryCore;

namespace SharedLibraryCore.Interfaces
{
    public interface IPlugin
    {
        string Name { get; }
        float Version { get; }
        string Author { get; }
        Task OnLoadAsync(IManager manager);
        Task OnUnloadAsync();
        Task OnEventAsync(GameEvent E, Server S);
        Task OnTickAsync(Server S);
    }

    public interface IManager
    {
        /// <summary>
        /// The log of the server with that id; 0 is the main log.
        /// </summary>
        ILogger GetLogger(long serverId);
        IList<Server> GetServers();
        string Version { get; }
        string ExternalIPAddress { get; }
    }

    public interface ILogger
    {
        void WriteInfo(string msg);
        void WriteError(string msg);
        void WriteVerbose(string msg);
    }

    public interface IBaseConfiguration
    {
        string Name();
        IBaseConfiguration Generate();
    }

    public interface IConfigurationHandler<T> where T : IBaseConfiguration
    {
        /// <summary>
        /// The stored configuration, or null while nothing is stored.
        /// </summary>
        T Configuration();
        void Set(T config);
        void Save();
    }

    public interface IConfigurationHandlerFactory
    {
        IConfigurationHandler<T> GetConfigurationHandler<T>(string name) where T : IBaseConfiguration;
    }
}
