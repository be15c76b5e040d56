/*
 * Holds the cart's settings as static fields with built-in defaults, which FromConfig overwrites
 * with the plugin's config values; code that reads a field before FromConfig runs sees the
 * default.
 */
namespace GolfCart;

/// The cart's settings, read from the config.
internal static class Settings
{
    internal static float TopSpeed = 10f;
    internal static float ReverseSpeed = 4f;
    internal static int BasketCapacity = 12;
    internal static bool SelfRighting = true;

    /// Whether the cart explodes at 0 HP.
    internal static bool Explode;

    internal static bool HornLures = true;
    internal static bool Tow = true;
    internal static float LureRange = 40f;
    internal static float TowLength = 1.2f;

    /// <summary>
    /// Copies each config entry into its field as read; Explode comes from ExplodeAtZeroHp and Tow
    /// from TowHitch.
    /// </summary>
    internal static void FromConfig()
    {
        TopSpeed = Plugin.TopSpeed.Value;
        ReverseSpeed = Plugin.ReverseSpeed.Value;
        BasketCapacity = Plugin.BasketCapacity.Value;
        SelfRighting = Plugin.SelfRighting.Value;
        Explode = Plugin.ExplodeAtZeroHp.Value;
        HornLures = Plugin.HornLures.Value;
        LureRange = Plugin.LureRange.Value;
        Tow = Plugin.TowHitch.Value;
        TowLength = Plugin.TowLength.Value;
    }
}
