// Stand-in for the game's own classes that the plugin calls: doors and their synced state, the
// clock, events, characters and their AI, places, wards, localization and the HUD. Each singleton
// sets its static instance in Awake; the host (the example or a test) sets up the world.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
}

public class Door : MonoBehaviour
{
    public string m_name = "$piece_door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;

    /// <summary>Toggles the door between shut (0) and open (1); a hold, or an open door that can't be closed, does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (hold || view == null || !view.IsValid())
        {
            return false;
        }
        int state = view.GetZDO().GetInt(ZDOVars.s_state);
        if (state != 0 && m_canNotBeClosed)
        {
            return false;
        }
        view.GetZDO().Set(ZDOVars.s_state, state == 0 ? 1 : 0);
        return true;
    }
}

/// <summary>An object's synced data.</summary>
public class ZDO
{
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();

    /// <summary>The peer that owns the object; 0 while nobody does.</summary>
    public long m_owner;

    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out int value) ? value : defaultValue;

    public void Set(int hash, int value) => _ints[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This session's own peer id: what it spawns, it owns.</summary>
    private const long LocalPeer = 1;

    private ZDO _zdo;

    private void Awake()
    {
        _zdo = new ZDO { m_owner = LocalPeer };
    }

    public bool IsValid() => _zdo != null;

    public ZDO GetZDO() => _zdo;

    public bool HasOwner() => _zdo.m_owner != 0;
}

/// <summary>The network layer, here only its clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>The game clock in seconds, set by the host and advanced each frame.</summary>
    public double m_netTime;

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>A whole day: 20 minutes of the game's clock.</summary>
    public long m_dayLengthSec = 1200;

    private void Awake() => instance = this;

    /// <summary>Night is the part of each day from fraction 0.85 through 0.15.</summary>
    public static bool IsNight()
    {
        if (instance == null || ZNet.instance == null)
        {
            return false;
        }
        double days = ZNet.instance.GetTimeSeconds() / instance.m_dayLengthSec;
        double fraction = days - System.Math.Floor(days);
        return fraction >= 0.85 || fraction <= 0.15;
    }
}

public class RandomEvent
{
    public string m_name;
    public Vector3 m_pos;
    public float m_eventRange;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    /// <summary>The event on now, started and ended by the host; null while none is.</summary>
    public RandomEvent m_activeEvent;

    private void Awake() => instance = this;

    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        TrainingDummy,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name;
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public bool m_tamed;
    public float m_radius = 0.5f;

    private void Awake() => s_characters.Add(this);

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        characters.AddRange(s_characters.Where(c => Vector3.Distance(c.transform.position, point) < radius));
    }

    /// <summary>Dungeon interiors sit far above the world.</summary>
    public static bool InInterior(Vector3 position) => position.y >= 5000f;

    public Faction GetFaction() => m_faction;

    public bool IsPlayer() => this is Player;

    public bool IsDead() => m_health <= 0f;

    public bool IsTamed() => m_tamed;

    public float GetRadius() => m_radius;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_teleporting;

    public Player()
    {
        m_faction = Faction.Players;
    }

    public static List<Player> GetAllPlayers() => GetAllCharacters().OfType<Player>().ToList();

    public bool IsTeleporting() => m_teleporting;
}

public class BaseAI : MonoBehaviour
{
    public Character m_targetCreature;
    public bool m_alerted;
    public bool m_huntPlayer;

    /// <summary>Characters of different factions are enemies.</summary>
    public static bool IsEnemy(Character a, Character b) => a.GetFaction() != b.GetFaction();

    public bool HaveTarget() => m_targetCreature != null;

    public bool IsAlerted() => m_alerted;

    public bool HuntPlayer() => m_huntPlayer;
}

public class MonsterAI : BaseAI
{
}

public class Piece : MonoBehaviour
{
    /// <summary>The player who placed it; 0 for a piece the world generated.</summary>
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_locations = new List<Location>();

    public float m_exteriorRadius = 20f;

    private void Awake() => s_locations.Add(this);

    private void OnDestroy() => s_locations.Remove(this);

    public static bool IsInsideLocation(Vector3 point, float distance) =>
        s_locations.Any(l => Utils.DistanceXZ(point, l.transform.position) < l.m_exteriorRadius + distance);
}

/// <summary>A ward: it keeps out of its area every player it doesn't permit.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_areas = new List<PrivateArea>();

    public float m_radius = 32f;
    public readonly List<Player> m_permitted = new List<Player>();

    private void Awake() => s_areas.Add(this);

    private void OnDestroy() => s_areas.Remove(this);

    /// <summary>False where a ward that doesn't permit the local player covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !s_areas.Any(a => Vector3.Distance(point, a.transform.position) <= a.m_radius + radius && !a.m_permitted.Contains(Player.m_localPlayer));
}

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" that the engine adds to a spawned copy.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
}

public class Localization : MonoBehaviour
{
    public static Localization instance;

    /// <summary>Translations by token, without the "$".</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private void Awake() => instance = this;

    /// <summary>Each $token through the table; a token it has no translation for stays as it is.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    /// <summary>The centre message text, set in the game's font.</summary>
    public TMP_Text m_messageCenterText;

    private void Awake() => instance = this;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>Hidden by the user's own key.</summary>
    public bool m_userHidden;
    /// <summary>Shown at all: not during a load screen or a cut scene.</summary>
    public bool m_visible = true;

    private void Awake() => instance = this;

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public bool IsVisible() => m_visible;
}

public class GuiScaler : MonoBehaviour
{
    /// <summary>The GUI scale the player set in the game's options.</summary>
    public static float m_largeGuiScale = 1f;
}
