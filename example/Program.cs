using System;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

namespace OdinsLatch.Example
{
    /// <summary>
    /// Plays the host: builds a small world from the stand-ins, loads the plugin as the mod loader does, and plays a short session in which Odin gets a reason or two to shut a door.
    /// </summary>
    internal static class Program
    {
        private const float FrameLength = 0.1f;

        private static ZNet _net;
        private static GameObject _manager;
        private static TMP_Text _odin;
        private static bool _odinShown;

        private static int Main()
        {
            GameObject world = new GameObject("World");
            _net = world.AddComponent<ZNet>();
            EnvMan env = world.AddComponent<EnvMan>();
            // Early afternoon: a fifth of a day before dusk.
            _net.m_netTime = 0.6 * env.m_dayLengthSec;
            world.AddComponent<RandEventSystem>();
            Localization localization = world.AddComponent<Localization>();
            localization.m_translations["enemy_greydwarf"] = "Greydwarf";
            localization.m_translations["piece_wooddoor"] = "Wood door";
            MessageHud messages = world.AddComponent<MessageHud>();
            messages.m_messageCenterText = new GameObject("CenterText").AddComponent<TextMeshProUGUI>();
            messages.m_messageCenterText.font = new TMP_FontAsset { name = "Norse" };
            world.AddComponent<Hud>();
            Screen.width = 2560;
            Screen.height = 1440;

            // The loader reads and writes BepInEx/config/ under the working folder.
            _manager = Chainloader.Load(typeof(Plugin));

            Player player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            GameObject doorObject = new GameObject("wood_door(Clone)", typeof(ZNetView), typeof(Door), typeof(Piece));
            doorObject.transform.position = new Vector3(10f, 0f, 10f);
            Door door = doorObject.GetComponent<Door>();
            door.m_name = "$piece_wooddoor";
            doorObject.GetComponent<Piece>().m_creator = 1;

            Say("You open the wood door and walk off to the field.");
            OpenAndWalkOff(player, door);
            Play(10f);

            Say("A greydwarf spots you and comes for the house.");
            Character greydwarf = new GameObject("greydwarf(Clone)", typeof(MonsterAI)).AddComponent<Character>();
            greydwarf.m_name = "$enemy_greydwarf";
            greydwarf.transform.position = new Vector3(30f, 0f, 25f);
            greydwarf.GetComponent<MonsterAI>().m_alerted = true;
            Play(10f);

            Say("You kill it, go back, open the door again and walk off while the sun sinks.");
            greydwarf.m_health = 0f;
            OpenAndWalkOff(player, door);
            Play(200f);

            Say("The session ends.");
            UnityEngine.Object.Destroy(_manager);
            return 0;
        }

        private static void OpenAndWalkOff(Player player, Door door)
        {
            player.transform.position = new Vector3(10f, 0f, 8f);
            door.Interact(player, false, false);
            player.transform.position = new Vector3(40f, 0f, 45f);
        }

        /// <summary>Plays frames for the given game seconds, printing each line Odin shows as it appears.</summary>
        private static void Play(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameLength)
            {
                Engine.RunFrame(FrameLength);
                // Odin's line lives under the plugin's overlay canvas, made with his first remark.
                if (_odin == null && _manager.transform.childCount > 0)
                {
                    _odin = _manager.transform.GetChild(0).GetChild(0).GetComponent<TMP_Text>();
                }
                bool shown = _odin != null && _odin.gameObject.activeSelf;
                if (shown && !_odinShown)
                {
                    Say("Odin says: " + _odin.text);
                }
                _odinShown = shown;
            }
        }

        private static void Say(string text)
        {
            double day = _net.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec;
            int minutes = (int)((day - Math.Floor(day)) * 24 * 60);
            Console.WriteLine($"{minutes / 60:00}:{minutes % 60:00}  {text}");
        }
    }
}
