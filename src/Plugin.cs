using BepInEx;
using BepInEx.Configuration;

namespace SwampCapes;

[BepInPlugin("SwampCapes", "SwampCapes", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    internal static ConfigEntry<float> GuckGlowStrength = null!;
    internal static ConfigEntry<float> LeechGlowStrength = null!;

    private void Awake()
    {
        GuckGlowStrength = Config.Bind("Appearance", "GuckGlowStrength", 1f, "Brightness of the Guck cape's green glow.");
        LeechGlowStrength = Config.Bind("Appearance", "LeechGlowStrength", 1f, "Brightness of the Leech cape's red glow.");
    }
}
