/*
 * A stand-in for Emby Server's plug-in SDK, which no registry here serves: only the types and
 * members that the plug-in calls, written from those calls.
 */
namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string PluginConfigurationsPath { get; }
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IXmlSerializer
    {
        object? DeserializeFromFile(Type type, string file);
        void SerializeToFile(object obj, string file);
    }
}

namespace MediaBrowser.Model.Drawing
{
    /// <summary>
    /// Only Png is defined in this stub, while Emby's ImageFormat also has other formats such as
    /// Jpg.
    /// </summary>
    public enum ImageFormat { Png }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration { }

    public class PluginPageInfo
    {
        public string Name { get; set; } = string.Empty;
        public string EmbeddedResourcePath { get; set; } = string.Empty;
    }
}

namespace MediaBrowser.Common.Plugins
{
    using MediaBrowser.Common.Configuration;
    using MediaBrowser.Model.Drawing;
    using MediaBrowser.Model.Plugins;
    using MediaBrowser.Model.Serialization;

    public interface IHasWebPages
    {
        IEnumerable<PluginPageInfo> GetPages();
    }

    public interface IHasThumbImage
    {
        ImageFormat ThumbImageFormat { get; }
        Stream GetThumbImage();
    }

    /// <summary>
    /// Keeps the configuration in &lt;Name&gt;.xml under the plug-in configurations folder; a plug-in
    /// with no file yet gets a new one.
    /// </summary>
    public abstract class BasePlugin<T> where T : BasePluginConfiguration, new()
    {
        private readonly IApplicationPaths applicationPaths;
        private readonly IXmlSerializer xmlSerializer;
        private T? configuration;

        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            this.applicationPaths = applicationPaths;
            this.xmlSerializer = xmlSerializer;
        }

        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual string Description => string.Empty;
        private string ConfigurationFilePath => Path.Combine(applicationPaths.PluginConfigurationsPath, Name + ".xml");

        public T Configuration => configuration ??= File.Exists(ConfigurationFilePath)
            ? (T?)xmlSerializer.DeserializeFromFile(typeof(T), ConfigurationFilePath) ?? new T()
            : new T();

        public void SaveConfiguration()
        {
            Directory.CreateDirectory(applicationPaths.PluginConfigurationsPath);
            xmlSerializer.SerializeToFile(Configuration, ConfigurationFilePath);
        }
    }
}
