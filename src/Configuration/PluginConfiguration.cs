/*
 * Holds the plugin's stored settings: a token and an opt-in switch for automatic translation.
 */
using MediaBrowser.Model.Plugins;

namespace Emby.Plugin.WelvaLix.Configuration;

public class PluginConfiguration : BasePluginConfiguration
{
    // Empty by default.
    public string EmbyToken { get; set; } = string.Empty;

    // Default OFF.
    public bool AllowAutomaticTranslation { get; set; }
}
