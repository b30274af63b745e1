/*
 * Stand-in for the TalkingHeads add-on, not the add-on: its static Config with the two head
 * scaling settings the plug-in reads by reflection. The host sets them.
 */
namespace TalkingHeads
{
    public class PluginConfig
    {
        public float ScaleSpeed { get; set; } = 10f;
        public float AmplitudeMultiplier { get; set; } = 2.5f;
    }

    public static class Plugin
    {
        public static PluginConfig? Config { get; set; }
    }
}
