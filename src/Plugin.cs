/*
 * A BepInEx plugin that does its setup in Awake and undoes it in OnDestroy. Awake binds every
 * setting to the plugin's config file, applies all Harmony patches found in this assembly and adds
 * a Latch component to the plugin's GameObject. The settings sit in static fields so patches and
 * other classes can read them without an instance. Those fields stay null until Awake has bound
 * them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OdinsLatch
{
    // Odin shuts the door behind you, when it's the kind of door you'd want shut. He waits the few
    // seconds you set, checks nobody's about to walk through it, and only then shuts it.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("talvira.valheim.odinsduskhorn", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plugin id in the attribute and as the Harmony id, so UnpatchSelf removes
        /// only the patches made under this id.
        /// </summary>
        public const string Guid = "talvira.valheim.odinslatch";
        public const string Name = "Odin's Latch";
        /// <summary>
        /// Taken from BuildInfo so the version lives in one place. Attribute arguments must be
        /// constants, which is why BuildInfo holds a const.
        /// </summary>
        public const string Version = BuildInfo.Version;

        /// <summary>
        /// Exposes BaseUnityPlugin.Logger under a static name so patches and other static code can
        /// log without a plugin instance; it is null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Kept so OnDestroy can undo exactly the patches Awake applied. It is null if Awake never
        /// ran, hence the null-conditional call there.
        /// </summary>
        internal static Harmony Patcher;

        // General
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// BepInEx keeps this within 0 to 30 through the AcceptableValueRange given at binding, and
        /// the other ranged entries work the same way.
        /// </summary>
        internal static ConfigEntry<float> CloseDelay;
        internal static ConfigEntry<float> DoorwayRadius;
        /// <summary>
        /// A plain string with no range or validator, bound with an empty default.
        /// </summary>
        internal static ConfigEntry<string> Exclude;

        // Triggers
        internal static ConfigEntry<bool> CloseNearEnemies;
        internal static ConfigEntry<float> EnemyRadius;
        internal static ConfigEntry<bool> CloseAtNight;
        internal static ConfigEntry<float> DuskMinutes;
        internal static ConfigEntry<bool> FollowDuskHorn;
        internal static ConfigEntry<bool> CloseInRaids;
        internal static ConfigEntry<bool> WalkAway;
        internal static ConfigEntry<float> WalkAwayDistance;
        internal static ConfigEntry<bool> AlwaysClose;

        // Messages
        internal static ConfigEntry<bool> ShowRemarks;
        internal static ConfigEntry<float> RemarkCooldown;
        internal static ConfigEntry<float> TextScale;

        // Debug
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Held so OnDestroy can remove the component Awake added.
        /// </summary>
        private Latch _latch;

        private void Awake()
        {
            // Assigned before anything else so code that runs later in Awake, or code called from
            // patches, already has a logger.
            Log = Logger;

            // Bind takes section, key, default and description. A value already saved in the
            // config file wins over the default given here.
            Enabled = Config.Bind("General", "Enabled", true, "Master switch.");
            CloseDelay = Config.Bind("General", "CloseDelay", 2f,
                new ConfigDescription("Seconds Odin waits once a reason to close a door turns up, 0 to 30. 0 = straight away.",
                    new AcceptableValueRange<float>(0f, 30f)));
            DoorwayRadius = Config.Bind("General", "DoorwayRadius", 2.5f,
                new ConfigDescription("Odin never shuts a door while you, another player or a tamed creature is this close to it, in metres, 0 to 6. 0 = he doesn't look.",
                    new AcceptableValueRange<float>(0f, 6f)));
            Exclude = Config.Bind("General", "Exclude", "",
                "Doors Odin leaves alone, by prefab name (wood_door, iron_grate) or name as the game shows it (Wood door), separated by commas. Empty = every door you can close.");

            CloseNearEnemies = Config.Bind("Triggers", "CloseNearEnemies", true,
                "Shut the door when an enemy is within EnemyRadius of it and awake: alerted, hunting or after something. Animals only count while they're attacking. Tamed creatures never do.");
            EnemyRadius = Config.Bind("Triggers", "EnemyRadius", 30f,
                new ConfigDescription("How close to the door, in metres, an enemy has to be, 5 to 80.",
                    new AcceptableValueRange<float>(5f, 80f)));
            CloseAtNight = Config.Bind("Triggers", "CloseAtNight", true,
                "Shut the door at night, and for the last DuskMinutes before it.");
            DuskMinutes = Config.Bind("Triggers", "DuskMinutes", 2f,
                new ConfigDescription("Only with CloseAtNight: how many minutes before nightfall count as night already, 0 to 6. Minutes of the game's clock as you play it (a whole Valheim day is 20). 0 = night only.",
                    new AcceptableValueRange<float>(0f, 6f)));
            FollowDuskHorn = Config.Bind("Triggers", "FollowDuskHorn", true,
                "If Odin's Dusk Horn is installed, shut the door when its horn sounds, until night takes over. Does nothing without Dusk Horn.");
            CloseInRaids = Config.Bind("Triggers", "CloseInRaids", true,
                "Shut the door while a raid or other event is on and the door is inside its area.");
            WalkAway = Config.Bind("Triggers", "WalkAway", false,
                "Wait until you're more than WalkAwayDistance from the door before shutting it. Odin still only shuts it for one of the reasons above.");
            WalkAwayDistance = Config.Bind("Triggers", "WalkAwayDistance", 10f,
                new ConfigDescription("Only with WalkAway: metres you have to be from the door, 3 to 50.",
                    new AcceptableValueRange<float>(3f, 50f)));
            AlwaysClose = Config.Bind("Triggers", "AlwaysClose", false,
                "Shut the doors you open in daylight too, with no danger about: a plain door closer. The doorway check still applies.");

            ShowRemarks = Config.Bind("Messages", "ShowRemarks", true,
                "Odin says a word when he shuts a door for you.");
            RemarkCooldown = Config.Bind("Messages", "RemarkCooldown", 30f,
                new ConfigDescription("Seconds between remarks, 0 to 300. Doors shut in between are shut quietly.",
                    new AcceptableValueRange<float>(0f, 300f)));
            TextScale = Config.Bind("Messages", "TextScale", 1f,
                new ConfigDescription("Size of Odin's remarks, 0.5 to 2. 1 = sized to match the game's own HUD, which already follows your screen height and the game's GUI scale setting.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            DebugLog = Config.Bind("Debug", "DebugLog", false,
                "Write each door you open, each door Odin shuts and why, and what kept a door open, to the BepInEx log.");

            // PatchAll scans this plugin's assembly for Harmony patch classes and applies them all
            // under the Guid id.
            Patcher = new Harmony(Guid);
            Patcher.PatchAll(typeof(Plugin).Assembly);

            // Added after the config is bound, so the component's own startup can read the
            // settings. It is attached to the plugin's GameObject and shares its lifetime.
            _latch = gameObject.AddComponent<Latch>();
            Logger.LogInfo($"{Name} {Version} loaded. Odin is minding the door.");
        }

        /// <summary>
        /// Reverses Awake: it removes the patches first, then the component.
        /// </summary>
        private void OnDestroy()
        {
            Patcher?.UnpatchSelf();
            // Unity's overloaded null check also treats an already destroyed component as null, so
            // Destroy is skipped in that case.
            if (_latch != null) Destroy(_latch);
        }
    }

    /// <summary>
    /// A separate holder for the version constant, which Plugin.Version refers to.
    /// </summary>
    internal static class BuildInfo
    {
        public const string Version = "0.1.1";
    }
}
