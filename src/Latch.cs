/*
 * Watches the doors the local player opens and shuts them again once a reason appears: night,
 * dusk, a recent horn, a nearby threat, a raid, or a standing setting. Uses arrive through OnUsed
 * with the door's synced state from before the use, read by StateOf, so opening a door adds or
 * refreshes its Tracked entry and shutting it drops the entry. Update scans the list every quarter
 * second, drops doors that are gone or already shut, waits out CloseDelay and any reason to keep a
 * door open, and then shuts it through Door.Interact with Closing raised. After a scan that shut a
 * door, one remark for the top-ranked reason is shown through OdinLine.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OdinsLatch
{
    /// <summary>
    /// The mod's own work: shutting a door the player opened once something calls for it. Never one that needs a key or can't be closed, a dungeon's doors, a location's own doors, or one on the exclude list.
    /// </summary>
    internal sealed class Latch : MonoBehaviour
    {
        /// <summary>
        /// At most four scans a second; Update skips frames until Time.time reaches _nextScan.
        /// </summary>
        private const float ScanInterval = 0.25f;
        /// <summary>
        /// Seconds after the player's use during which a door whose synced state still reads shut
        /// stays watched, so the open state has time to show up.
        /// </summary>
        private const float OpenGrace = 3f;
        /// <summary>
        /// After a successful shut request, a door that still reads open is not asked again for
        /// this many seconds.
        /// </summary>
        private const float RetryAfter = 4f;
        /// <summary>
        /// Fraction of a day length the horn keeps counting; with a 1800 s day it counts for 810 s
        /// after it sounded.
        /// </summary>
        private const double HornWindow = 0.45;
        /// <summary>
        /// Day fractions bounding night, used only by SecondsToNight; the Night reason itself comes
        /// from EnvMan.IsNight.
        /// </summary>
        private const float NightStartsAt = 0.85f;
        private const float NightEndsAt = 0.15f;

        /// <summary>
        /// Read by the door hook, which does nothing while it is null.
        /// </summary>
        internal static Latch Instance { get; private set; }

        /// <summary>A door state that couldn't be read.</summary>
        internal const int Unknown = int.MinValue;

        /// <summary>Where Odin's remarks are shown.</summary>
        private OdinLine _line;

        /// <summary>The doors the player opened and Odin is watching.</summary>
        private readonly List<Tracked> _doors = new List<Tracked>();
        /// <summary>
        /// Reused by KeptOpen for each range query instead of allocating a list per door.
        /// </summary>
        private readonly List<Character> _near = new List<Character>();
        private float _nextScan;
        private float _nextRemarkAt;
        private string _lastRemark;

        /// <summary>True while Odin shuts one, so his own use of a door can be told apart from the player's.</summary>
        internal bool Closing { get; private set; }

        private void Awake()
        {
            // Published in Awake so it is set before any door use can reach OnUsed; the OdinLine
            // shares this object and goes away with it.
            Instance = this;
            _line = gameObject.AddComponent<OdinLine>();
        }

        private void Start()
        {
            DuskHornLink.TryHook(Plugin.Patcher);
        }

        private void OnDestroy()
        {
            // Cleared only if it still points here, so a newer Latch that replaced this one keeps
            // its Instance.
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }

        /// <summary>The door's synced state, or Unknown where it has no valid view.</summary>
        internal static int StateOf(Door door)
        {
            ZNetView view = door != null ? door.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return Unknown;
            }
            // A value of 0 is read as shut everywhere in this class; any other value as open.
            return view.GetZDO().GetInt(ZDOVars.s_state);
        }

        /// <summary>A door the player opened is watched; one the player shut is let go.</summary>
        internal void OnUsed(Door door, int stateBefore)
        {
            // These uses are ignored entirely, so a door the player shuts while the mod is
            // disabled stays in the list until a scan sees it shut.
            if (!Plugin.Enabled.Value || stateBefore == Unknown)
            {
                return;
            }
            // Matched by reference, so one door never has two entries.
            int at = _doors.FindIndex(t => ReferenceEquals(t.Door, door));
            // A door that wasn't shut before the use was just shut by the player.
            if (stateBefore != 0)
            {
                if (at >= 0)
                {
                    Note("You shut " + _doors[at].Name + " yourself. Odin stops watching it.");
                    _doors.RemoveAt(at);
                }
                return;
            }
            if (door.m_keyItem != null || door.m_canNotBeClosed)
            {
                Note("Opened " + Name(door) + ": it needs a key or can't be shut. Odin leaves it alone.");
                return;
            }

            // A reopened door keeps its entry but every timer restarts, so CloseDelay and
            // RetryAfter count from this use.
            Tracked tracked = at >= 0 ? _doors[at] : new Tracked { Door = door, View = door.GetComponent<ZNetView>(), Name = Name(door) };
            tracked.UsedAt = Time.time;
            tracked.DueSince = -1f;
            tracked.AskedAt = -1f;
            tracked.HeldBy = null;
            if (at < 0)
            {
                _doors.Add(tracked);
            }
            Note(string.Format("Opened {0} at {1}. Odin is watching it ({2} in all).", tracked.Name, Where(door.transform.position), _doors.Count));
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // Watched doors are dropped whenever there is no local player, so none remain for
                // the next one.
                _doors.Clear();
                return;
            }
            // While disabled, the list is kept but not scanned.
            if (!Plugin.Enabled.Value || Time.time < _nextScan)
            {
                return;
            }
            _nextScan = Time.time + ScanInterval;
            if (player.IsDead() || player.IsTeleporting() || _doors.Count == 0)
            {
                return;
            }

            // The clock-based reason is the same for every door, so it is worked out once per
            // scan.
            Reason everywhere = ClockReason();
            Reason worst = Reason.None;
            string creature = null;
            int closed = 0;

            // Walked backwards so RemoveAt doesn't skip the entry after a removed one.
            for (int i = _doors.Count - 1; i >= 0; i--)
            {
                Tracked t = _doors[i];
                if (t.Door == null || t.View == null || !t.View.IsValid())
                {
                    _doors.RemoveAt(i);
                    continue;
                }
                if (t.View.GetZDO().GetInt(ZDOVars.s_state) == 0)
                {
                    if (Time.time - t.UsedAt > OpenGrace)
                    {
                        // AskedAt is set only when Odin's own request went through, so only a shut
                        // by someone else is logged.
                        if (t.AskedAt < 0f)
                        {
                            Note(t.Name + " is shut (not by Odin). Odin stops watching it.");
                        }
                        _doors.RemoveAt(i);
                    }
                    continue;
                }

                Vector3 pos = t.Door.transform.position;
                Reason why = WhyShut(player, pos, everywhere, out Character enemy);
                if (why == Reason.None)
                {
                    // With no reason the delay resets; if a reason returns, CloseDelay counts
                    // again from zero.
                    t.DueSince = -1f;
                    continue;
                }
                if (t.DueSince < 0f)
                {
                    t.DueSince = Time.time;
                }
                // With CloseDelay 5 and a reason first seen at t=100, the earliest shut is on the
                // first scan at t>=105.
                if (Time.time - t.DueSince < Plugin.CloseDelay.Value)
                {
                    continue;
                }
                // A door Odin asked to shut that still reads open waits RetryAfter before another
                // try.
                if (t.AskedAt >= 0f && Time.time - t.AskedAt < RetryAfter)
                {
                    continue;
                }

                string hold = KeptOpen(player, t.Door, pos);
                if (hold != null)
                {
                    if (hold != t.HeldBy)
                    {
                        // Logged only when the hold reason changes, so a waiting door doesn't log
                        // on every scan.
                        Note(string.Format("{0}: {1}, but {2}. Odin waits.", t.Name, why, hold));
                    }
                    t.HeldBy = hold;
                    continue;
                }
                t.HeldBy = null;

                // A failed shut leaves the door in the list and DueSince unchanged, so the next
                // scan tries again.
                if (!Shut(player, t))
                {
                    continue;
                }
                Note("Shut " + t.Name + " at " + Where(pos) + ": " + Describe(why, enemy, pos, player) + ".");
                // The lowest Reason value wins: if one door shut for Night and another for Enemy,
                // the remark is an Enemy one naming that creature.
                if (closed == 0 || why < worst)
                {
                    worst = why;
                    creature = enemy != null ? ShownName(enemy) : null;
                }
                closed++;
            }

            if (closed > 0)
            {
                // One remark per scan, however many doors were shut.
                Remark(worst, creature);
            }
        }

        /// <summary>Why every door should be shut right now, or Reason.None while nothing says it should.</summary>
        private static Reason ClockReason()
        {
            // Without EnvMan or ZNet only the AlwaysClose setting can give a reason.
            if (EnvMan.instance != null && ZNet.instance != null)
            {
                if (Plugin.CloseAtNight.Value && EnvMan.IsNight())
                {
                    return Reason.Night;
                }
                // The horn counts only by day, so at night with CloseAtNight off it gives no
                // reason either.
                if (Plugin.FollowDuskHorn.Value && DuskHornLink.Hooked && !EnvMan.IsNight())
                {
                    double since = ZNet.instance.GetTimeSeconds() - DuskHornLink.LastHornAt;
                    if (since < HornWindow * EnvMan.instance.m_dayLengthSec)
                    {
                        return Reason.Horn;
                    }
                }
                // Dusk also needs CloseAtNight; with DuskMinutes 2 it starts 120 s before night,
                // and SecondsToNight's 0 keeps it true inside the night fractions.
                if (Plugin.CloseAtNight.Value && Plugin.DuskMinutes.Value > 0f && SecondsToNight() <= Plugin.DuskMinutes.Value * 60f)
                {
                    return Reason.Dusk;
                }
            }
            return Plugin.AlwaysClose.Value ? Reason.Always : Reason.None;
        }

        /// <summary>Why this particular door should be shut right now, or Reason.None while nothing does or the player is still close by.</summary>
        private Reason WhyShut(Player player, Vector3 pos, Reason everywhere, out Character enemy)
        {
            enemy = null;
            Reason why = everywhere;
            // A nearby threat replaces the clock reason, and a raid is checked only when there is
            // none; either can give a reason when the clock gives None.
            if (Plugin.CloseNearEnemies.Value && (enemy = NearestEnemy(player, pos, Plugin.EnemyRadius.Value)) != null)
            {
                why = Reason.Enemy;
            }
            else if (Plugin.CloseInRaids.Value && RaidCovers(pos))
            {
                why = Reason.Raid;
            }
            if (why == Reason.None)
            {
                return Reason.None;
            }

            // This applies to every reason, Enemy included: while the player is within
            // WalkAwayDistance the door counts as having no reason and its delay resets.
            if (Plugin.WalkAway.Value && Vector3.Distance(player.transform.position, pos) <= Plugin.WalkAwayDistance.Value)
            {
                return Reason.None;
            }
            return why;
        }

        private static double SecondsToNight()
        {
            double day = EnvMan.instance.m_dayLengthSec;
            if (day <= 0)
            {
                // A non-positive day length puts night out of reach, so Dusk never applies.
                return double.MaxValue;
            }
            double time = ZNet.instance.GetTimeSeconds();
            // Fraction of the current day: with a 1800 s day and time 18900 s this is 0.5, giving
            // (0.85 - 0.5) * 1800 = 630 s to night.
            double at = time / day - Math.Floor(time / day);
            if (at >= NightStartsAt || at <= NightEndsAt)
            {
                return 0;
            }
            return (NightStartsAt - at) * day;
        }

        private static bool RaidCovers(Vector3 pos)
        {
            RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
            // Horizontal distance only, so height above or below the raid's centre doesn't matter.
            return raid != null && Utils.DistanceXZ(pos, raid.m_pos) < raid.m_eventRange;
        }

        /// <summary>The nearest threatening creature within the radius of the door, or null.</summary>
        private static Character NearestEnemy(Player player, Vector3 pos, float radius)
        {
            Character nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsPlayer() || c.IsDead() || c.IsTamed())
                {
                    continue;
                }
                // Measured to the creature's edge and never below 0: a creature 6 m away with
                // radius 1 counts as 5 m.
                float distance = Mathf.Max(0f, Vector3.Distance(c.transform.position, pos) - c.GetRadius());
                // Ties keep the creature found first; IsThreat is tested only for creatures that
                // would become the nearest.
                if (distance > radius || distance >= nearestDistance || !IsThreat(player, c))
                {
                    continue;
                }
                nearest = c;
                nearestDistance = distance;
            }
            return nearest;
        }

        /// <summary>A hostile creature with an AI that is alert or after someone; passive animals only when a monster AI has a target, training dummies never.</summary>
        private static bool IsThreat(Player player, Character other)
        {
            if (!BaseAI.IsEnemy(player, other))
            {
                return false;
            }
            BaseAI ai = other.GetBaseAI();
            if (ai == null)
            {
                return false;
            }
            switch (other.GetFaction())
            {
                case Character.Faction.AnimalsVeg:
                    return ai is MonsterAI && ai.HaveTarget();
                case Character.Faction.TrainingDummy:
                    return false;
                default:
                    // Other factions count once their AI is alerted, has a target or is hunting a
                    // player.
                    return ai.IsAlerted() || ai.HaveTarget() || ai.HuntPlayer();
            }
        }

        /// <summary>
        /// The reason to leave a door open for now, if any, or null.
        /// </summary>
        private string KeptOpen(Player player, Door door, Vector3 pos)
        {
            // Checked in order and the first match is the reason reported and stored in HeldBy;
            // the first four leave a door open for as long as they hold.
            if (door.m_keyItem != null || door.m_canNotBeClosed)
            {
                return "it needs a key or can't be shut";
            }
            if (Character.InInterior(pos))
            {
                return "it's in a dungeon";
            }
            if (Location.IsInsideLocation(pos, 0f) && !BuiltByPlayer(door))
            {
                return "it's a location's own door";
            }
            if (Excluded(door))
            {
                return "it's in Exclude";
            }
            if (door.m_checkGuardStone && !PrivateArea.CheckAccess(pos, 0f, false, false))
            {
                return "a ward you can't use covers it";
            }
            if (!View(door).HasOwner())
            {
                return "nobody owns it yet";
            }

            float radius = Plugin.DoorwayRadius.Value;
            // A non-positive DoorwayRadius turns off all three doorway checks below.
            if (radius <= 0)
            {
                return null;
            }
            if (Vector3.Distance(player.transform.position, pos) < radius)
            {
                return "you're in the doorway";
            }
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other != null && other != player && !other.IsDead() && Vector3.Distance(other.transform.position, pos) < radius)
                {
                    return "another player is in the doorway";
                }
            }
            // Cleared first so characters near an earlier door can't hold this one.
            _near.Clear();
            Character.GetCharactersInRange(pos, radius, _near);
            foreach (Character c in _near)
            {
                if (c != null && !c.IsDead() && c.IsTamed())
                {
                    return "a tamed " + ShownName(c) + " is in the doorway";
                }
            }
            return null;
        }

        private static bool BuiltByPlayer(Door door)
        {
            Piece piece = door.GetComponent<Piece>();
            // A player-placed door inside a location's area is not treated as the location's own.
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>By prefab name, localized name, or internal name, with or without its leading "$".</summary>
        private static bool Excluded(Door door)
        {
            // The setting is read and split afresh on every call; blank entries from stray commas
            // are skipped.
            string[] names = (Plugin.Exclude.Value ?? "").Split(',');
            foreach (string raw in names)
            {
                string name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                if (string.Equals(Utils.GetPrefabName(door.gameObject), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Localize(door.m_name), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((door.m_name ?? "").TrimStart('$'), name.TrimStart('$'), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>False when the door is already shut or won't close right now; it's tried again on a later scan.</summary>
        private bool Shut(Player player, Tracked t)
        {
            // Reads the state itself rather than trusting the caller; a door already shut is
            // reported as not done.
            if (t.View.GetZDO().GetInt(ZDOVars.s_state) == 0)
            {
                return false;
            }
            // The door hook returns early while Closing is set, so this use doesn't reach OnUsed;
            // the finally lowers it even if Interact throws.
            Closing = true;
            bool done;
            try
            {
                done = t.Door.Interact(player, false, false);
            }
            finally
            {
                Closing = false;
            }
            if (done)
            {
                // Marks the door as Odin's, which silences the not-by-Odin log once it reads shut
                // and starts the RetryAfter wait.
                t.AskedAt = Time.time;
            }
            else
            {
                Note(t.Name + " is still swinging. Odin tries again shortly.");
            }
            return done;
        }

        /// <summary>A remark now and then, picked from the reason's lines and the shared ones, never the same twice in a row.</summary>
        private void Remark(Reason why, string creature)
        {
            // A reason with no entry in Lines, such as None, gives no remark.
            if (!Plugin.ShowRemarks.Value || Time.time < _nextRemarkAt || !Lines.TryGetValue(why, out string[] own))
            {
                return;
            }
            string message = null;
            // Up to 8 draws over own and Shared together: Enemy has 6 lines plus 2 shared, so a
            // pick of 7 gives Shared[1].
            for (int attempt = 0; attempt < 8 && (message == null || message == _lastRemark); attempt++)
            {
                int pick = UnityEngine.Random.Range(0, own.Length + Shared.Length);
                string line = pick < own.Length ? own[pick] : Shared[pick - own.Length];
                // A line with a creature slot is used only when a creature name was passed.
                if (!line.Contains("{0}") || creature != null)
                {
                    message = string.Format(line, creature);
                }
            }
            if (message == null)
            {
                // When all draws fail, nothing is shown and the cooldown isn't started, so the
                // next scan that shuts a door can try again.
                return;
            }
            _lastRemark = message;
            _nextRemarkAt = Time.time + Plugin.RemarkCooldown.Value;
            _line.Show(message);
        }

        private static ZNetView View(Door door)
        {
            return door.GetComponent<ZNetView>();
        }

        private static string Name(Door door)
        {
            return Utils.GetPrefabName(door.gameObject);
        }

        private static string ShownName(Character c)
        {
            return Localize(c.m_name);
        }

        /// <summary>A localization token's translation, or its bare form where the game isn't up far enough for one.</summary>
        private static string Localize(string token)
        {
            if (Localization.instance == null)
            {
                // The token is returned bare, without "$", when Localization has no instance.
                return (token ?? "").TrimStart('$');
            }
            return Localization.instance.Localize(token ?? "");
        }

        private static string Where(Vector3 pos)
        {
            // Only x and z, rounded to whole metres; height is left out.
            return $"({pos.x:0}, {pos.z:0})";
        }

        private static string Describe(Reason why, Character enemy, Vector3 pos, Player player)
        {
            string story;
            switch (why)
            {
                case Reason.Enemy:
                    // Uses the creature's raw m_name and the centre distance, unlike
                    // NearestEnemy's edge distance.
                    story = $"{enemy.m_name} {Vector3.Distance(enemy.transform.position, pos):0} m from it";
                    break;
                case Reason.Raid:
                    RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
                    // "?" when the raid has ended since the scan found it.
                    story = "raid " + (raid != null ? raid.m_name : "?");
                    break;
                case Reason.Dusk:
                    story = $"dusk, night in {SecondsToNight():0} s";
                    break;
                default:
                    story = why.ToString().ToLowerInvariant();
                    break;
            }
            return $"{story}; you're {Vector3.Distance(player.transform.position, pos):0} m away";
        }

        private static void Note(string message)
        {
            if (Plugin.DebugLog.Value)
            {
                // Log output only with DebugLog on.
                Plugin.Log.LogInfo(message);
            }
        }

        /// <summary>
        /// DueSince and AskedAt use -1 for not set; HeldBy holds the last logged hold reason.
        /// </summary>
        private sealed class Tracked
        {
            public Door Door;
            public ZNetView View;
            public string Name;
            public float UsedAt;
            public float DueSince = -1f;
            public float AskedAt = -1f;
            public string HeldBy;
        }

        /// <summary>
        /// Declaration order is priority: Update keeps the lowest value among the doors it shut for
        /// the remark.
        /// </summary>
        private enum Reason
        {
            None,
            Enemy,
            Raid,
            Night,
            Horn,
            Dusk,
            Always,
        }

        /// <summary>
        /// Keyed by reason; {0} in a line takes the creature's shown name, and such lines are
        /// skipped when there is none.
        /// </summary>
        private static readonly Dictionary<Reason, string[]> Lines = new Dictionary<Reason, string[]>
        {
            { Reason.Enemy, new[]
            {
                "Greydwarfs don't knock.",
                "Trolls don't knock either. Door shut.",
                "{0} nearby. The door is shut. It can knock.",
                "Shut. The {0} will have to try the wall.",
                "Visitors. The pointy kind. Door shut.",
                "Odin shut the door. The {0} was looking at it.",
            } },
            { Reason.Raid, new[]
            {
                "They've come for your base. They can start with the door.",
                "Raid on. Door shut. The rest is your job.",
                "A raid is no time for draughts.",
            } },
            { Reason.Night, new[]
            {
                "Night's here. So is the latch.",
                "Dark out. Door shut. Odin's rule, not yours.",
                "The sun has gone home. So has the door.",
                "Night. The dark can stay outside.",
            } },
            { Reason.Horn, new[]
            {
                "The horn has sounded. The door listened, at least.",
                "Horn's gone. Door's shut. One of you was paying attention.",
            } },
            { Reason.Dusk, new[]
            {
                "Dusk. Odin shut the door before the night could try the handle.",
                "Sun's going. Door's shut. One of you was paying attention.",
            } },
            { Reason.Always, new[]
            {
                "You left it open. Odin didn't.",
                "Door shut. Odin hung nine nights on a tree. He can manage a latch.",
            } },
        };

        /// <summary>Lines that fit any reason.</summary>
        private static readonly string[] Shared =
        {
            "Born in a barn, were we?",
            "Shut. You're welcome.",
        };
    }
}
