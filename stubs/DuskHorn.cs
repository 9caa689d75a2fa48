// Stand-in for the other mod that the plugin follows where it is installed: a plugin under the GUID
// the plugin looks for, and its horn.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;

namespace OdinsDuskHorn
{
    [BepInPlugin("talvira.valheim.odinsduskhorn", "Odin's Dusk Horn", "1.0.0")]
    public class DuskHornPlugin : BaseUnityPlugin
    {
    }

    public static class Horn
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Odin's Dusk Horn");

        /// <summary>Sounds the horn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Play() => Log.LogInfo("The horn sounds.");
    }
}
