/*
 * Holds the key-prompt markup for fishing hints and swaps bracket placeholders in text for it.
 */
namespace BetterAngling;

internal static class FishingPrompts
{
    internal const string Use = "[<color=yellow><b>$KEY_Use</b></color>]";
    internal const string Alternate = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";
    internal const string Hold = "[<color=yellow><b>$KEY_Use</b></color>] Hold to";
    /// <summary>
    /// The placeholders do not contain one another, so the replacement order does not change the
    /// result.
    /// </summary>
    internal static string Format(string text) =>
        text.Replace("[Hold Use]", Hold).Replace("[Alternate Use]", Alternate).Replace("[Use]", Use);
}
