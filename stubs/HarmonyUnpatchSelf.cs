// Stand-in for the UnpatchSelf member that the loader's own Harmony build adds; Lib.Harmony 2.4.3
// lacks it. It removes only this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
