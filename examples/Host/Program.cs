/*
 * Does Emby Server's part with the stand-in SDK of stubs/: loads the plug-in over a data folder,
 * stores the settings given on the command line, reads them back through a new plug-in, and writes
 * its thumbnail and settings pages into the folder.
 */
using Emby.Plugin.WelvaLix;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Host <data folder> [token] [true|false]");
    return 1;
}

string folder = Path.GetFullPath(args[0]);
Directory.CreateDirectory(folder);
var paths = new FolderApplicationPaths(folder);
var serializer = new XmlFileSerializer();
var plugin = new Plugin(paths, serializer);
Console.WriteLine($"{plugin.Id} {plugin.Name}: {plugin.Description}");

foreach (string arg in args.Skip(1))
{
    if (bool.TryParse(arg, out bool allow)) plugin.Configuration.AllowAutomaticTranslation = allow;
    else plugin.Configuration.EmbyToken = arg;
}
if (args.Length > 1) plugin.SaveConfiguration();

var stored = new Plugin(paths, serializer).Configuration;
Console.WriteLine($"EmbyToken: {stored.EmbyToken}");
Console.WriteLine($"AllowAutomaticTranslation: {stored.AllowAutomaticTranslation}");

using (Stream thumb = plugin.GetThumbImage())
using (FileStream file = File.Create(Path.Combine(folder, "thumb.png")))
    thumb.CopyTo(file);

foreach (var page in plugin.GetPages())
{
    using Stream resource = plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)
        ?? throw new InvalidOperationException("Missing page resource " + page.EmbeddedResourcePath);
    using FileStream file = File.Create(Path.Combine(folder, page.Name + Path.GetExtension(page.EmbeddedResourcePath)));
    resource.CopyTo(file);
    Console.WriteLine($"Page {page.Name}: {file.Name}");
}
return 0;
