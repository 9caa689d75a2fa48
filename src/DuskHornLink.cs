using System;
using System.Reflection;
using HarmonyLib;

namespace OdinsLatch
{
    /// <summary>
    /// The link to the Dusk Horn mod, where it's installed: a postfix on its horn method records when the horn last sounded, so doors can shut on it.
    ///
    /// If that mod or its method isn't there, doors follow the clock alone.
    /// </summary>
    internal static class DuskHornLink
    {
        /// <summary>
        /// The horn is hooked only when this plugin GUID is loaded.
        /// </summary>
        internal const string DuskHornGuid = "talvira.valheim.odinsduskhorn";
        /// <summary>
        /// Type and method in Harmony's "Type:Method" form, resolved by name at run time.
        /// </summary>
        private const string HornMethod = "OdinsDuskHorn.Horn:Play";

        /// <summary>The game time the horn last sounded.</summary>
        internal static double LastHornAt = double.MinValue;

        internal static bool Hooked { get; private set; }

        internal static void TryHook(Harmony harmony)
        {
            // Hooked stops a second patch if this is called again.
            if (Hooked || harmony == null || !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DuskHornGuid))
            {
                return;
            }
            try
            {
                MethodInfo hornPlay = AccessTools.Method(HornMethod);
                if (hornPlay == null)
                {
                    Plugin.Log.LogInfo("Odin's Dusk Horn is here, but its horn has moved. Doors follow the clock instead.");
                    return;
                }
                harmony.Patch(
                    hornPlay,
                    postfix: new HarmonyMethod(typeof(DuskHornLink), "OnHorn"));
                Hooked = true;
                Plugin.Log.LogInfo("Odin's Dusk Horn found. Doors shut when the horn sounds.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"Odin's Dusk Horn found, but its horn couldn't be followed ({e.GetType().Name}). Doors follow the clock instead.");
            }
        }

        private static void OnHorn()
        {
            // Game time is only recorded while the network layer exists; an earlier horn is
            // ignored.
            if (ZNet.instance != null)
            {
                LastHornAt = ZNet.instance.GetTimeSeconds();
            }
        }
    }
}
