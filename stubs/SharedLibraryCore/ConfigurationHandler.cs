// Stands in for the host program's configuration store: each configuration is kept as JSON in
// Configuration/<name>.json under the folder the factory is given.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SharedLibraryCore.Interfaces;

namespace SharedLibraryCore
{
    public class ConfigurationHandlerFactory : IConfigurationHandlerFactory
    {
        private readonly string folder;

        public ConfigurationHandlerFactory(string folder) {
            this.folder = folder;
        }

        public IConfigurationHandler<T> GetConfigurationHandler<T>(string name) where T : IBaseConfiguration {
            return new JsonConfigurationHandler<T>(Path.Combine(folder, "Configuration", name + ".json"));
        }
    }

    public class JsonConfigurationHandler<T> : IConfigurationHandler<T> where T : IBaseConfiguration
    {
        /// <summary>
        /// Enums are written by name and quotes as they are, so a user can edit the file.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions() {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() },
        };
        private readonly string path;
        private T config;

        public JsonConfigurationHandler(string path) {
            this.path = path;
            if (File.Exists(path)) {
                config = JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
            }
        }

        public T Configuration() => config;

        public void Set(T config) {
            this.config = config;
        }

        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(config, options));
        }
    }
}
