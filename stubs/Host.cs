/*
 * Stands in for the parts of Emby Server that hand a plug-in its paths and XML serializer: a data
 * folder given by the caller, and System.Xml.Serialization reading and writing files.
 */
using System.Xml.Serialization;

namespace MediaBrowser.Common.Configuration
{
    public sealed class FolderApplicationPaths : IApplicationPaths
    {
        public FolderApplicationPaths(string folder) => PluginConfigurationsPath = folder;

        public string PluginConfigurationsPath { get; }
    }
}

namespace MediaBrowser.Model.Serialization
{
    public sealed class XmlFileSerializer : IXmlSerializer
    {
        public object? DeserializeFromFile(Type type, string file)
        {
            using FileStream stream = File.OpenRead(file);
            return new XmlSerializer(type).Deserialize(stream);
        }

        public void SerializeToFile(object obj, string file)
        {
            using FileStream stream = File.Create(file);
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }
    }
}
