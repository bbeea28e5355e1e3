// Stand-in for the one HarmonyX member the plugin calls that Lib.Harmony lacks: Harmony.UnpatchSelf().
// It hands on to Lib.Harmony's UnpatchAll(Id), which removes only this instance's patches.
namespace HarmonyLib {
public static class HarmonyX {public static void UnpatchSelf(this Harmony harmony){harmony.UnpatchAll(harmony.Id);}}
}
