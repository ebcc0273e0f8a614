/*
 * Mirrors floating in-game text to FxSync. One Harmony postfix runs after six InGameText float-up
 * methods and picks the variant from the original method's name. It then passes FxSync.TextHook a
 * kind byte, the text, a world position, a from-player flag and a bounce flag. Calls are ignored
 * when FxSync has no instance or the first argument isn't a string.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Atomicrops.Game.Player;
using SharedLib;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync;

[HarmonyPatch]
internal static class FloatTextPatch
{
    /// <summary>
    /// Kind codes sent to FxSync.TextHook. Whatever reads these bytes must use the same values, so
    /// renumbering them changes how mirrored text is shown.
    /// </summary>
    private const byte TextPlain = 0;
    private const byte TextLocalized = 1;
    private const byte TextNumberOnly = 2;
    private const byte TextMoney = 3;

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(InGameText), nameof(InGameText.FloatUp));
        yield return AccessTools.Method(typeof(InGameText), nameof(InGameText.FloatUpLocalized));
        yield return AccessTools.Method(typeof(InGameText), nameof(InGameText.FloatUpNumberOnly));
        yield return AccessTools.Method(typeof(InGameText), nameof(InGameText.FloatUpMoney));
        yield return AccessTools.Method(typeof(InGameText), nameof(InGameText.FloatUpFromPlayer));
        yield return AccessTools.Method(typeof(InGameText), nameof(InGameText.FloatUpFromPlayerLocalized));
    }

    /// <summary>
    /// Each case reads __args by fixed index and casts directly, so it relies on each patched
    /// method's parameter order. If the order differs, the cast throws instead of skipping.
    /// </summary>
    private static void Postfix(MethodBase __originalMethod, object[] __args)
    {
        if (FxSync.Instance == null || __args.Length == 0 || __args[0] is not string text)
            return;

        switch (__originalMethod.Name)
        {
            case nameof(InGameText.FloatUp):
                FxSync.TextHook(TextPlain, text, (Vector2)__args[1], false, (bool)__args[2]);
                break;
            case nameof(InGameText.FloatUpLocalized):
                FxSync.TextHook(TextLocalized, text, (Vector2)__args[1], false, (bool)__args[2]);
                break;
            case nameof(InGameText.FloatUpNumberOnly):
                FxSync.TextHook(TextNumberOnly, text, (Vector2)__args[1], false, (bool)__args[2]);
                break;
            case nameof(InGameText.FloatUpMoney):
                // Money text never bounces, whatever arguments were passed.
                FxSync.TextHook(TextMoney, text, (Vector2)__args[1], false, false);
                break;
            case nameof(InGameText.FloatUpFromPlayer):
            // The literal and the nameof above give the same kind of name match.
            case "FloatUpFromPlayerLocalized":
                PlayerComp local = SingletonSceneScope<PlayerComp>.I;
                if (local == null)
                    return;

                // Position is the local player's position raised 1.5 units plus the offset in the
                // last argument. For example, player at (4, 2) with offset (0.5, 0) gives (4.5,
                // 3.5).
                Vector2 position = (Vector2)local.transform.position + new Vector2(0f, 1.5f)
                    + (Vector2)__args[__args.Length - 1];
                // Only the localized variant reads a flag from argument 1; the plain variant
                // always sends TextPlain. Both read bounce from the second-to-last argument.
                bool localized = __originalMethod.Name == "FloatUpFromPlayerLocalized" && (bool)__args[1];
                bool bounce = (bool)__args[__args.Length - 2];

                FxSync.TextHook(localized ? TextLocalized : TextPlain,
                    text, position, true, bounce);
                break;
        }
    }
}
