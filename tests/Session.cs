using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plugin keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsLatch.Tests
{
    /// <summary>
    /// A new game for each test: the game's singletons at midday, the local player 20 m south of the origin where the doors stand, a new working folder for the config file, and the console (the loader's log) captured.
    /// </summary>
    public abstract class Session : IDisposable
    {
        protected readonly StringWriter Log = new StringWriter();
        protected readonly ZNet Net;
        protected readonly RandEventSystem Events;
        protected readonly Hud Hud;
        protected readonly MessageHud Messages;
        protected readonly Player Me;
        protected GameObject Manager;

        private readonly TextWriter _console = Console.Out;
        private readonly string _folder = Directory.GetCurrentDirectory();

        protected Session()
        {
            Engine.Clear();
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("odinslatch").FullName);
            Console.SetOut(Log);
            // The hook on the horn outlives an unload; each test starts as a new game would.
            typeof(DuskHornLink).GetProperty("Hooked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            DuskHornLink.LastHornAt = double.MinValue;
            Screen.width = 1920;
            Screen.height = 1080;
            GuiScaler.m_largeGuiScale = 1f;

            GameObject world = new GameObject("World");
            Net = world.AddComponent<ZNet>();
            world.AddComponent<EnvMan>();
            DayAt(0.5);
            Events = world.AddComponent<RandEventSystem>();
            Localization localization = world.AddComponent<Localization>();
            localization.m_translations["enemy_greydwarf"] = "Greydwarf";
            localization.m_translations["piece_wooddoor"] = "Wood door";
            Messages = world.AddComponent<MessageHud>();
            Messages.m_messageCenterText = new GameObject("CenterText").AddComponent<TextMeshProUGUI>();
            Messages.m_messageCenterText.font = new TMP_FontAsset();
            Hud = world.AddComponent<Hud>();
            Me = Spawn<Player>(0f, 0f, -20f);
            Player.m_localPlayer = Me;
        }

        /// <summary>Odin's line under the plugin's canvas, or null before his first remark.</summary>
        protected TMP_Text Line => Manager.transform.childCount > 0 ? Manager.transform.GetChild(0).GetChild(0).GetComponent<TMP_Text>() : null;

        /// <summary>The scaler on the plugin's canvas, made with Odin's first remark.</summary>
        protected CanvasScaler Scaler => Manager.transform.GetChild(0).GetComponent<CanvasScaler>();

        protected string Text => Log.ToString();

        /// <summary>Loads the plugin, and any other plugin given, through the loader, with DebugLog on unless the config says otherwise.</summary>
        protected void Load(string config = "[Debug]\nDebugLog = true\n", params Type[] others)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText($"BepInEx/config/{Plugin.Guid}.cfg", config);
            Manager = Chainloader.Load(others.Append(typeof(Plugin)).ToArray());
        }

        /// <summary>Loads the plugin as a plain door closer that shuts at once.</summary>
        protected void LoadClosing()
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            Plugin.CloseDelay.Value = 0f;
        }

        /// <summary>The reason's own lines and the shared ones, as the latch holds them.</summary>
        protected static string[] LinesFor(string reason)
        {
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            IDictionary lines = (IDictionary)typeof(Latch).GetField("Lines", flags).GetValue(null);
            string[] shared = (string[])typeof(Latch).GetField("Shared", flags).GetValue(null);
            return lines.Keys.Cast<object>().Where(k => k.ToString() == reason).SelectMany(k => (string[])lines[k]).Concat(shared).ToArray();
        }

        protected void DayAt(double fraction) => Net.m_netTime = fraction * EnvMan.instance.m_dayLengthSec;

        protected static void Play(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.05f)
            {
                Engine.RunFrame(0.05f);
            }
        }

        protected static T Spawn<T>(float x, float y, float z, params Type[] with) where T : Component
        {
            GameObject go = new GameObject(typeof(T).Name.ToLowerInvariant() + "(Clone)", with);
            go.transform.position = new Vector3(x, y, z);
            return go.AddComponent<T>();
        }

        /// <summary>A wood door at the point, opened by the local player.</summary>
        protected Door OpenDoor(float x = 0f, float y = 0f, float z = 0f)
        {
            Door door = Spawn<Door>(x, y, z, typeof(ZNetView));
            door.gameObject.name = "wood_door(Clone)";
            door.m_name = "$piece_wooddoor";
            door.Interact(Me, false, false);
            return door;
        }

        /// <summary>An alerted greydwarf at the point.</summary>
        protected static Character Greydwarf(float x, float z)
        {
            Character c = Spawn<Character>(x, 0f, z, typeof(MonsterAI));
            c.m_name = "$enemy_greydwarf";
            c.GetComponent<MonsterAI>().m_alerted = true;
            return c;
        }

        protected static bool IsOpen(Door door) => door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state) != 0;

        public void Dispose()
        {
            Engine.Clear();
            Console.SetOut(_console);
            string folder = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(_folder);
            Directory.Delete(folder, true);
        }
    }
}
