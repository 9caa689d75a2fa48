/*
 * Covers the rules under the jobs with theories whose cases each change one condition of the same
 * setup: the plugin loaded, a door opened by the player at the origin, and time played, after
 * which the door's state and the collected Text are checked. The cases sort watched from unwatched
 * uses, count and rank the reasons to shut, and list what keeps a door open and the exact reason
 * then logged. Distances sit on both sides of a threshold, such as 30.3 m against the 30 m enemy
 * radius or 8 and 12 m for WalkAway, so a changed default moves a case across.
 */
using System;
using OdinsDuskHorn;
using UnityEngine;
using Xunit;

namespace OdinsLatch.Tests
{
    /// <summary>The rules under the jobs: which uses are watched, which reasons count and rank, and what keeps a door open.</summary>
    public class RuleTests : Session
    {
        [Theory]
        [InlineData("hold")]
        [InlineData("another character")]
        [InlineData("key")]
        [InlineData("can't be closed")]
        [InlineData("disabled")]
        public void Watch_IgnoresAllButThePlayersOwnOpening(string use)
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            // The door is spawned and used directly rather than through OpenDoor, so its key and
            // flags are set before the one Interact.
            Door door = Spawn<Door>(0f, 0f, 0f, typeof(ZNetView));
            door.m_keyItem = use == "key" ? Spawn<ItemDrop>(0f, 0f, 0f) : null;
            door.m_canNotBeClosed = use == "can't be closed";
            Plugin.Enabled.Value = use != "disabled";

            // The second argument is the hold flag: a held use leaves the door shut, so only that
            // case expects it closed, and no case may start watching.
            door.Interact(use == "another character" ? Spawn<Humanoid>(1f, 0f, 0f) : Me, use == "hold", false);
            Play(3f);

            Assert.DoesNotContain("Odin is watching", Text);
            Assert.Equal(use != "hold", IsOpen(door));
        }

        [Fact]
        public void Watch_AReopenedDoorIsWatchedOnceWithItsTimersReset()
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            Door door = OpenDoor();
            // Halfway through the delay another character shuts the door and the player reopens
            // it; 1.5 s later, 3 s after the first opening, it is still open, so the timers
            // started again, and the count never reaches 2.
            Play(1.5f);
            door.Interact(Spawn<Humanoid>(1f, 0f, 0f), false, false);
            door.Interact(Me, false, false);
            Play(1.5f);
            Assert.True(IsOpen(door));
            Assert.DoesNotContain("(2 in all)", Text);
        }

        [Theory]
        [InlineData("shut by another")]
        [InlineData("removed")]
        [InlineData("no player")]
        public void Watch_LetsGoOfADoorShutOrGoneAndOfAllWithNoPlayer(string what)
        {
            Load();
            Door door = OpenDoor();
            if (what == "shut by another")
            {
                door.Interact(Spawn<Humanoid>(1f, 0f, 0f), false, false);
            }
            else if (what == "removed")
            {
                UnityEngine.Object.Destroy(door.gameObject);
            }
            // With no local player for the whole Play(4f), every watched door must be dropped; the
            // player is put back before the second door is opened.
            Player.m_localPlayer = what == "no player" ? null : Me;
            Play(4f);
            Player.m_localPlayer = Me;
            OpenDoor(5f, 0f, 0f);
            // 1 in all shows that in each case the first door is no longer watched.
            Assert.Contains("Opened wood_door at (5, 0). Odin is watching it (1 in all).", Text);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Watch_ShutsNothingWhileThePlayerIsDeadOrTeleporting(bool dead)
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            Door door = OpenDoor();
            // 0 health stands for dead; teleporting is tested on its own, with full health.
            Me.m_health = dead ? 0f : 100f;
            Me.m_teleporting = !dead;
            Play(3f);
            Assert.True(IsOpen(door));
        }

        [Theory]
        [InlineData(0.76, 2f, true, true)]
        [InlineData(0.74, 2f, true, false)]
        [InlineData(0.76, 0f, true, false)]
        [InlineData(0.9, 2f, false, false)]
        public void Clock_ShutsForDuskMinutesBeforeNightOnlyWithCloseAtNight(double dayFraction, float duskMinutes, bool closeAtNight, bool shut)
        {
            Load();
            Plugin.DuskMinutes.Value = duskMinutes;
            Plugin.CloseAtNight.Value = closeAtNight;
            // 0.74 with 2 minutes stays open while 0.76 shuts, and 0.76 with 0 minutes stays open,
            // so night starts after 0.76 and the dusk window reaches back past it but not to 0.74;
            // 0.9 is night, left open when CloseAtNight is off.
            DayAt(dayFraction);
            Door door = OpenDoor();
            Play(3f);
            Assert.Equal(shut, !IsOpen(door));
        }

        [Theory]
        [InlineData(true, true, "$enemy_greydwarf 10 m from it")]
        [InlineData(false, true, "raid army_eikthyr")]
        [InlineData(false, false, "night")]
        public void Reasons_RankAnEnemyOverARaidOverTheClock(bool enemy, bool raid, string story)
        {
            Load();
            // At 0.9 all three reasons can be present at once, and the logged story names only the
            // highest; the raid's default centre at the origin with a range of 50 covers the door.
            DayAt(0.9);
            if (enemy)
            {
                Greydwarf(10f, 0f);
            }
            Events.m_activeEvent = raid ? new RandomEvent { m_name = "army_eikthyr", m_eventRange = 50f } : null;
            OpenDoor();
            Play(3f);
            Assert.Contains($"Shut wood_door at (0, 0): {story};", Text);
        }

        [Fact]
        public void Raid_OutsideItsRangeLeavesTheDoor()
        {
            Load();
            // 30 m from the door with a 29 m range is just outside, so the door stays open.
            Events.m_activeEvent = new RandomEvent { m_name = "army_eikthyr", m_pos = new Vector3(30f, 0f, 0f), m_eventRange = 29f };
            Door door = OpenDoor();
            Play(3f);
            Assert.True(IsOpen(door));
        }

        [Theory]
        [InlineData("hunting", true)]
        [InlineData("passive", false)]
        [InlineData("without AI", false)]
        [InlineData("animal", false)]
        [InlineData("attacking animal", true)]
        [InlineData("startled animal", false)]
        [InlineData("dummy", false)]
        [InlineData("tamed", false)]
        [InlineData("dead", false)]
        [InlineData("small", false)]
        public void Enemy_OnlyAnAwakeFoeWithinTheRadiusOfTheDoorsEdgeCounts(string kind, bool shut)
        {
            Load();
            Door door = OpenDoor();
            // 30.3 m away with a 0.5 m radius: its edge is inside the default 30 m.
            Character c = kind == "without AI"
                ? Spawn<Character>(0f, 0f, 30.3f)
                : Spawn<Character>(0f, 0f, 30.3f, kind == "startled animal" ? typeof(BaseAI) : typeof(MonsterAI));
            // GetBaseAI gives null in the case without AI, so the AI flags below are set only
            // where there is an AI.
            BaseAI ai = c.GetBaseAI();
            bool animal = kind.EndsWith("animal");
            c.m_faction = animal ? Character.Faction.AnimalsVeg : kind == "dummy" ? Character.Faction.TrainingDummy : Character.Faction.Undead;
            c.m_tamed = kind == "tamed";
            c.m_health = kind == "dead" ? 0f : 100f;
            // At 0.2 m the radius leaves the edge 30.1 m away, just outside 30, so the small case
            // stays open.
            c.m_radius = kind == "small" ? 0.2f : 0.5f;
            if (ai != null)
            {
                ai.m_huntPlayer = kind == "hunting";
                // Hunting hunts without being alerted, passive is neither, and the rest are
                // alerted; the startled animal's plain BaseAI targets the player yet leaves the
                // door open, while the attacking animal's MonsterAI does the same and shuts it.
                ai.m_alerted = kind != "hunting" && kind != "passive";
                ai.m_targetCreature = kind.EndsWith(" animal") ? Me : null;
            }
            Play(3f);
            Assert.Equal(shut, !IsOpen(door));
        }

        [Theory]
        [InlineData(true, true, 541.0)]
        [InlineData(true, false, 0.0)]
        [InlineData(false, true, 0.0)]
        public void Horn_CountsForPartOfADayOnlyWhereItsModIsLoadedAndFollowed(bool modLoaded, bool follow, double secondsLater)
        {
            Load(others: modLoaded ? new[] { typeof(DuskHornPlugin) } : Type.EmptyTypes);
            Plugin.FollowDuskHorn.Value = follow;
            // 0.2 of the day keeps the clock out of it; 541 s after the horn it no longer counts,
            // and without the mod or with FollowDuskHorn off it never did, so every case stays
            // open.
            DayAt(0.2);
            Play(0.1f);
            Horn.Play();
            Net.m_netTime += secondsLater;
            Door door = OpenDoor();
            Play(3f);
            Assert.True(IsOpen(door));
        }

        [Fact]
        public void CloseDelay_StartsAgainWhenTheReasonGoes()
        {
            Load();
            Door door = OpenDoor();
            Character enemy = Greydwarf(10f, 0f);
            // 1.5 s with the enemy, 0.5 s with it dead, then 1.5 s alive again: still open, as
            // only the last 1.5 s count; one more second brings that to 2.5 s and the door shuts.
            Play(1.5f);
            enemy.m_health = 0f;
            Play(0.5f);
            enemy.m_health = 100f;
            Play(1.5f);
            Assert.True(IsOpen(door));
            Play(1f);
            Assert.False(IsOpen(door));
        }

        [Fact]
        public void WalkAway_WaitsUntilThePlayerIsFarEnough()
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            Plugin.WalkAway.Value = true;
            // At 8 m the player is too close for WalkAway and the door stays open; at 12 m it
            // shuts, so the distance needed lies between the two.
            Me.transform.position = new Vector3(0f, 0f, -8f);
            Door door = OpenDoor();
            Play(3f);
            Assert.True(IsOpen(door));
            Me.transform.position = new Vector3(0f, 0f, -12f);
            Play(3f);
            Assert.False(IsOpen(door));
        }

        [Theory]
        [InlineData("dungeon", "it's in a dungeon")]
        [InlineData("location", "it's a location's own door")]
        [InlineData("built in a location", null)]
        [InlineData("WOOD_DOOR", "it's in Exclude")]
        [InlineData("wood door", "it's in Exclude")]
        [InlineData("$piece_wooddoor", "it's in Exclude")]
        [InlineData("ward", "a ward you can't use covers it")]
        [InlineData("no owner", "nobody owns it yet")]
        [InlineData("another player", "another player is in the doorway")]
        [InlineData("tamed", "a tamed Greydwarf is in the doorway")]
        [InlineData("no doorway check", null)]
        public void KeptOpen_ForEachReasonTheLatchGives(string setup, string reason)
        {
            Load();
            Plugin.AlwaysClose.Value = true;
            // A height of 5000 puts the door in a dungeon.
            Door door = OpenDoor(0f, setup == "dungeon" ? 5000f : 0f, 0f);
            switch (setup)
            {
                case "location":
                case "built in a location":
                    Spawn<Location>(0f, 0f, 0f);
                    // Creator 0 marks a location's own door; creator 1 is a door built by someone
                    // inside a location, which shuts as usual.
                    door.gameObject.AddComponent<Piece>().m_creator = setup == "location" ? 0 : 1;
                    break;
                case "ward":
                    Spawn<PrivateArea>(5f, 0f, 0f);
                    break;
                case "no owner":
                    // An owner of 0 on the door's ZDO means nobody owns it.
                    door.GetComponent<ZNetView>().GetZDO().m_owner = 0;
                    break;
                case "another player":
                    // The other player at 1 m stands in the doorway.
                    Spawn<Player>(1f, 0f, 0f);
                    break;
                case "tamed":
                    Greydwarf(1f, 0f).m_tamed = true;
                    break;
                case "no doorway check":
                    // A doorway radius of 0 turns the check off, so the player 1 m away no longer
                    // keeps the door open.
                    Plugin.DoorwayRadius.Value = 0f;
                    Me.transform.position = new Vector3(1f, 0f, 0f);
                    break;
                default:
                    // Exclude is a comma list, matched here regardless of case, by a spaced name
                    // and by the $piece_wooddoor token; dungeon also lands here, but its entry
                    // doesn't match wood_door, so its height alone gives the reason.
                    Plugin.Exclude.Value = "iron_grate, " + setup;
                    break;
            }
            Play(3f);
            // A null reason expects the door shut and logged as shut; any other reason expects it
            // open, with that reason in the log.
            Assert.Equal(reason == null, !IsOpen(door));
            Assert.Contains(reason == null ? "Shut wood_door" : $"but {reason}. Odin waits.", Text);
        }
    }
}
