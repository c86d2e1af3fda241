using Emby.Plugin.WelvaLix;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;

namespace Emby.Plugin.WelvaLix.Tests;

public class PluginTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("welvalix").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Every call builds a new Plugin, so a second Load reads the configuration from disk instead
    /// of the first instance's cached copy.
    /// </summary>
    private Plugin Load() => new Plugin(new FolderApplicationPaths(folder), new XmlFileSerializer());

    [Fact]
    public void LoadsAndKeepsItsSettings()
    {
        var plugin = Load();
        Assert.Equal(Guid.Parse("b549b12f-8312-4efb-81b0-92f00b83c8eb"), plugin.Id);
        Assert.Equal("WelvaLix", plugin.Name);
        Assert.Contains("LANSALIN", plugin.Description);
        // The constructor is expected to make the instance just built the static Instance.
        Assert.Same(plugin, Plugin.Instance);
        // The new folder has no XML file yet, so the defaults apply and automatic translation
        // starts off.
        Assert.False(plugin.Configuration.AllowAutomaticTranslation);

        plugin.Configuration.EmbyToken = "token";
        plugin.Configuration.AllowAutomaticTranslation = true;
        plugin.SaveConfiguration();

        // In the stub the reload reads WelvaLix.xml (Name plus .xml) from the folder, so this
        // checks the full XML round trip.
        var stored = Load().Configuration;
        Assert.Equal("token", stored.EmbyToken);
        Assert.True(stored.AllowAutomaticTranslation);
    }

    [Fact]
    public void ServesItsThumbnailAsPng()
    {
        using var thumb = Load().GetThumbImage();
        var head = new byte[8];
        thumb.ReadExactly(head);
        // The first eight bytes must be the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, head);
    }

    [Fact]
    public void ServesASettingsPageThatEditsBothSettings()
    {
        var plugin = Load();
        // Page names become keys for their manifest resource names; two pages with one name would
        // make ToDictionary throw.
        var pages = plugin.GetPages().ToDictionary(p => p.Name, p => p.EmbeddedResourcePath);
        string Read(string name)
        {
            using var stream = plugin.GetType().Assembly.GetManifestResourceStream(pages[name]);
            Assert.NotNull(stream);
            return new StreamReader(stream).ReadToEnd();
        }
        string html = Read("WelvaLixSettings");
        string js = Read("WelvaLixSettingsJs");
        // The page must name the script page as its controller, and the script must contain the
        // plug-in Id as text.
        Assert.Contains("data-controller=\"__plugin/WelvaLixSettingsJs\"", html);
        Assert.Contains(plugin.Id.ToString(), js);
        // Each field must exist in the HTML under its id, and the script must read it back into
        // the matching config property.
        foreach (var (field, setting) in new[] { ("txtEmbyToken", "EmbyToken"), ("chkAllowAutomaticTranslation", "AllowAutomaticTranslation") })
        {
            Assert.Contains("id=\"" + field + "\"", html);
            Assert.Contains("config." + setting + " = view.querySelector('#" + field + "')", js);
        }
    }
}
