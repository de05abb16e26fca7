/*
 * Hooks the game's discovery of valuables, so that each Discover call returning true with the
 * Discovered state hands the valuable to the Gold Fish charm, on every machine.
 */
using HarmonyLib;

namespace CharmGoldFish.Patches
{
    /// <summary>
    /// ValuableObject.Discover(state) on each machine for each valuable. Only the
    /// discovery itself (state == 0) counts; the reveal requests that follow are not
    /// discoveries.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "Discover")]
    internal static class ValuableObject_Discover_Patch
    {
        private static void Postfix(ValuableObject __instance, ValuableDiscoverGraphic.State _state, bool __result)
        {
            // A false return from Discover is ignored, as is any state other than Discovered.
            if (__result && _state == ValuableDiscoverGraphic.State.Discovered)
            {
                CharmGoldFishPlugin.Charm.ReportDiscovery(__instance);
            }
        }
    }
}
