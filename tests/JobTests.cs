/*
 * Runs the plugin through one scenario per job, each test built from the Session members it
 * inherits: load with an optional config text and other plugins, set config entries, open doors,
 * let time pass with Play, then check whether doors are open and what the collected Text says.
 * Settings are changed through the plugin's static entries after Load, since they exist only once
 * it has bound them. Doors and creatures are placed by coordinates, so the distances in the
 * expected messages follow from those numbers. The static _uses counter is shared only with the
 * Harmony postfix of the unload test.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using OdinsDuskHorn;
using UnityEngine;
using Xunit;

namespace OdinsLatch.Tests
{
    /// <summary>One test for each job in JOBS.md, through the plugin as the loader loads it.</summary>
    public class JobTests : Session
    {
        private static int _uses;

        [Fact]
        public void Load_BindsTheSettingsFromTheConfigFileAndPatchesTheDoor()
        {
            // The 99 for CloseDelay comes back as 30: in the stub, Bind converts the text to 99,
            // the Value setter clamps it through the entry's range, and Save writes the clamped
            // value, which the CloseDelay = 30 check below reads.
            Load("[General]\nCloseDelay = 99\n\n[Debug]\nDebugLog = true\n");

            Assert.Equal(30f, Plugin.CloseDelay.Value);
            Assert.True(Plugin.DebugLog.Value);
            string file = File.ReadAllText($"BepInEx/config/{Plugin.Guid}.cfg");
            // (?s) lets the dots cross lines, so this checks that the four sections come in this
            // order; the stub's Save groups entries in the order in which each section was first
            // bound.
            Assert.Matches(@"(?s)\[General\].*\[Triggers\].*\[Messages\].*\[Debug\]", file);
            // One match per bound entry: the stub appends an entry on every Bind, so binding a key
            // twice would push this count past 17.
            Assert.Equal(17, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            // Save ends lines with the platform's newline, so carriage returns are removed before
            // matching the two-line fragment; the bool is written by Convert.ToString as True.
            Assert.Contains("# Master switch.\nEnabled = True", file.Replace("\r", ""));
            Assert.Contains("CloseDelay = 30", file);
            Assert.NotNull(Manager.GetComponent<Latch>());
            Assert.Contains("Odin's Latch 0.1.1 loaded. Odin is minding the door.", Text);

            OpenDoor();
            Assert.Contains("Opened wood_door at (0, 0). Odin is watching it (1 in all).", Text);
        }

        [Fact]
        public void Unload_RemovesItsOwnPatchesAndTheLatchOnly()
        {
            Load();
            // A second Harmony id patches the same Door.Interact, so the test can tell whether
            // unloading removes only the plugin's own patches.
            Harmony other = new Harmony("test.other");
            MethodInfo interact = AccessTools.Method(typeof(Door), "Interact");
            other.Patch(interact, postfix: new HarmonyMethod(typeof(JobTests), nameof(CountUse)));
            // _uses is static and the postfix stays until UnpatchSelf, so it is reset right before
            // the one counted door use.
            _uses = 0;

            // The stub destroys at once and runs OnDestroy, so the plugin has unloaded before the
            // door is opened.
            Object.Destroy(Manager.GetComponent<Plugin>());
            OpenDoor();
            // Only test.other may still own a patch on Interact; removing every owner's patches
            // would take this one too and leave _uses at 0.
            Assert.Equal(new[] { "test.other" }, Harmony.GetPatchInfo(interact).Owners);
            // Removed here so that door uses in later tests don't run CountUse.
            other.UnpatchSelf();

            Assert.Equal(1, _uses);
            Assert.Null(Manager.GetComponent<Latch>());
            Assert.DoesNotContain("Opened", Text);
        }

        private static void CountUse() => _uses++;

        [Fact]
        public void Watch_TheDoorThePlayerOpensUntilThePlayerShutsIt()
        {
            Load();
            // AlwaysClose gives every watched door a reason to shut, so only the watching rules
            // decide which door stays open.
            Plugin.AlwaysClose.Value = true;
            Door watched = OpenDoor();
            Door shutByMe = OpenDoor(5f, 0f, 0f);
            // The player shuts the second door, then another character at (5, 0, 1) reopens it;
            // that opening is not the player's, so it is not watched and the door is still open
            // after Play(3f).
            shutByMe.Interact(Me, false, false);
            shutByMe.Interact(Spawn<Humanoid>(5f, 0f, 1f), false, false);

            Play(3f);

            Assert.False(IsOpen(watched));
            Assert.True(IsOpen(shutByMe));
            Assert.Contains("You shut wood_door yourself. Odin stops watching it.", Text);
        }

        [Fact]
        public void Night_ShutsTheDoor()
        {
            Load();
            // 0.9 of the day is night, the only reason present; the message shows the player
            // standing 20 m from the door.
            DayAt(0.9);
            Door door = OpenDoor();
            Play(3f);
            Assert.False(IsOpen(door));
            Assert.Contains(": night; you're 20 m away.", Text);
        }

        [Fact]
        public void Enemy_NearTheDoorShutsIt()
        {
            Load();
            Door door = OpenDoor();
            // At 10 and 10 from the door the greydwarf is √200 ≈ 14.1 m away, printed as 14 m.
            Greydwarf(10f, 10f);
            Play(3f);
            Assert.False(IsOpen(door));
            Assert.Contains("Shut wood_door at (0, 0): $enemy_greydwarf 14 m from it; you're 20 m away.", Text);
        }

        [Fact]
        public void Raid_CoveringTheDoorShutsIt()
        {
            Load();
            // The raid centre is 30 m across but 400 m up, and the door is still shut, so the
            // range of 40 is measured along the ground and the height is left out.
            Events.m_activeEvent = new RandomEvent { m_name = "army_eikthyr", m_pos = new Vector3(30f, 400f, 0f), m_eventRange = 40f };
            Door door = OpenDoor();
            Play(3f);
            Assert.False(IsOpen(door));
            Assert.Contains(": raid army_eikthyr;", Text);
        }

        [Fact]
        public void Horn_OfTheOtherModShutsTheDoor()
        {
            Load(others: typeof(DuskHornPlugin));
            Door door = OpenDoor();
            Play(1f);
            Horn.Play();
            Play(3f);
            Assert.Contains("Odin's Dusk Horn found. Doors shut when the horn sounds.", Text);
            Assert.False(IsOpen(door));
            Assert.Contains(": horn;", Text);
        }

        [Fact]
        public void AlwaysClose_ShutsOnlyAfterCloseDelay()
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            Door door = OpenDoor();
            // Open after 1.5 s but shut by 2.5 s, so the default CloseDelay lies between the two.
            Play(1.5f);
            Assert.True(IsOpen(door));
            Play(1f);
            Assert.False(IsOpen(door));
            Assert.Contains(": always;", Text);
            Assert.DoesNotContain("yourself", Text);
        }

        [Fact]
        public void Doorway_KeepsTheDoorOpenUntilThePlayerLeavesIt()
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            // (1, 0, 1) is about 1.4 m from the door, inside its doorway, so AlwaysClose waits; at
            // (0, 0, -20) the player is out of it and the door shuts within one more second.
            Me.transform.position = new Vector3(1f, 0f, 1f);
            Door door = OpenDoor();
            Play(3f);
            Assert.True(IsOpen(door));
            Me.transform.position = new Vector3(0f, 0f, -20f);
            Play(1f);
            Assert.False(IsOpen(door));
            // Single: the waiting line is logged once, though the door waited through the whole
            // Play(3f).
            Assert.Single(Regex.Matches(Text, "wood_door: Always, but you're in the doorway. Odin waits."));
        }

        [Fact]
        public void Remark_ShowsOneLineInTheGamesFontAndFades()
        {
            LoadClosing();
            OpenDoor();
            Play(0.1f);

            // The remark borrows the font of the game's centre message text, and its line comes
            // from the Always set.
            Assert.Equal(Messages.m_messageCenterText.font, Line.font);
            Assert.Contains(Line.text, LinesFor("Always"));
            // The asserts expect alpha 0.5 after Play(0.1f), 1 a second later and the line hidden
            // three seconds after that; the first is compared to three places because the fade
            // gives a float.
            Assert.Equal(0.5f, Line.color.a, 3);
            Play(1f);
            Assert.Equal(1f, Line.color.a);
            Play(3f);
            Assert.False(Line.gameObject.activeSelf);
        }

        [Fact]
        public void TextScale_FollowsTheScreenTheGuiScaleAndTheSetting()
        {
            LoadClosing();
            OpenDoor();
            Play(0.1f);
            Screen.width = 2560;
            GuiScaler.m_largeGuiScale = 1.1f;
            Plugin.TextScale.Value = 1.5f;
            Play(0.1f);
            // 1.65 equals the GUI scale 1.1 times the setting 1.5.
            Assert.Equal(1.65f, Scaler.scaleFactor, 4);
        }

        [Fact]
        public void DebugLog_Off_LogsNothingOfTheDoors()
        {
            // An empty config text leaves DebugLog at its default, which the test expects to be
            // off; both the waiting and the shutting then go unlogged.
            Load("");
            Plugin.AlwaysClose.Value = true;
            Me.transform.position = new Vector3(1f, 0f, 1f);
            Door door = OpenDoor();
            Play(3f);
            Me.transform.position = new Vector3(0f, 0f, -20f);
            Play(3f);
            Assert.False(IsOpen(door));
            Assert.DoesNotContain("wood_door", Text);
        }
    }
}
