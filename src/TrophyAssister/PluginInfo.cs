/*
 * Holds the pity-mode choices and the plugin's version string.
 */
namespace TrophyAssister
{
    public enum PityMode { Compound, Flat }

    internal static class PluginInfo
    {
        public const string Version = "1.2.1";
    }
}
