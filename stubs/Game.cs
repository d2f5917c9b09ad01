// Stand-ins for the game's own types that the plug-in calls. One process is the server and the local client at once:
// every networked object is made and owned here, and what the game shows (console, centre messages) goes to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class StringExtensionMethods
{
    // the same number for the same text in every process
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (var c in str)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public struct ZDOID
{
    public static readonly ZDOID None = default(ZDOID);
    public long m_id;
}

public class ZDO
{
    public ZDOID m_uid;
    public string m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void Set(string name, object value)
    {
        m_values[name] = value;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return Get(name, defaultValue);
    }

    public float GetFloat(string name, float defaultValue = 0.0f)
    {
        return Get(name, defaultValue);
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return Get(name, defaultValue);
    }

    private T Get<T>(string name, T defaultValue)
    {
        return m_values.TryGetValue(name, out var value) ? (T)value : defaultValue;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private long m_nextId = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDO CreateNewZDO(Vector3 position, Quaternion rotation, string prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID { m_id = m_nextId++ }, m_prefab = prefab, m_position = position, m_rotation = rotation };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        m_objects.TryGetValue(id, out var zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objects.Remove(zdo.m_uid);
    }

    // every object lives in this process: there is no other peer to ask or to send to
    public void RequestZDO(ZDOID id)
    {
    }

    public void ForceSendZDO(ZDOID id)
    {
    }

    // all of them in one go
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        zdos.AddRange(m_objects.Values.Where(z => z.m_prefab == prefab));
        return true;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    internal readonly long m_id;
    public readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
    }

    public void Register(string name, Delegate f)
    {
        m_functions[name] = f;
    }

    // without a target: to the server, which is this process
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        HandleRoutedRPC(m_id, methodName, parameters);
    }

    // a remote peer runs no code in this process
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == m_id)
        {
            HandleRoutedRPC(m_id, methodName, parameters);
        }
    }

    // a call that reached this process from the peer sender
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        Call(m_functions[methodName], sender, parameters);
    }

    internal static void Call(Delegate f, long sender, object[] parameters)
    {
        f.Method.Invoke(f.Target, BindingFlags.DoNotWrapExceptions, null, new object[] { sender }.Concat(parameters).ToArray(), null);
    }
}

public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName()
    {
        return m_hostName;
    }
}

public class ZRpc
{
    private readonly ZSocket m_socket;

    public ZRpc(ZSocket socket)
    {
        m_socket = socket;
    }

    public ZSocket GetSocket()
    {
        return m_socket;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;

    public ZNetPeer(long uid, string hostName)
    {
        m_uid = uid;
        m_rpc = new ZRpc(new ZSocket(hostName));
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public List<string> m_adminList = new List<string>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc(1);
    }

    /// <summary>
    /// This stub always answers true, where the game's ZNet answers whether this process hosts the
    /// world; code on the client's path never runs under this stub.
    /// </summary>
    public bool IsServer()
    {
        return true;
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    // to the console of rpc's peer, or to this one's where rpc is null
    public void RemotePrint(ZRpc rpc, string text)
    {
        // The rpc argument is ignored: every text goes to this process's standard output,
        // whichever peer it was meant for.
        Console.WriteLine(text);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<string, Delegate>();
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, transform.rotation, gameObject.name);
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    // this process made every object, so it owns them all
    public bool IsOwner()
    {
        return true;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void Register(string name, Delegate f)
    {
        m_functions[name] = f;
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        // Calls the handler at once in this process, with this process's id as the sender, where
        // the game's ZNetView routes the call to the object's owner.
        ZRoutedRpc.Call(m_functions[method], ZRoutedRpc.instance.m_id, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<string, GameObject> m_namedPrefabs;

    private void Awake()
    {
        instance = this;
        m_namedPrefabs = m_prefabs.ToDictionary(p => p.name);
    }

    public GameObject GetPrefab(string name)
    {
        m_namedPrefabs.TryGetValue(name, out var prefab);
        return prefab;
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        // Here Awake only sets instance and leaves m_itemByHash as given, where the game's
        // ObjectDB fills it from m_items, keyed by each item's hash.
        instance = this;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}

public class Piece : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius;
    public bool m_noBuild;
    public bool m_clearArea;
    public bool m_applyRandomDamage;
    public bool m_hasInterior;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        return s_allLocations.Exists(l => l.m_noBuild && l.gameObject.m_live && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    // the stand-in has no translations
    public string Localize(string text)
    {
        return text;
    }
}

public class TextInput
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    private int m_charLimit;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        Console.WriteLine(topic + ":");
    }

    public static bool IsVisible()
    {
        return instance.m_queuedSign != null;
    }

    // the typed text, cut to the box's limit
    public void OnEnter(string text)
    {
        var sign = m_queuedSign;
        m_queuedSign = null;
        sign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            // Both description and isCheat are ignored, so every command runs without a cheat
            // check, where the game's console refuses a cheat command unless cheats are on.
            m_action = action;
            s_commands[command] = this;
        }
    }

    // the stand-in has no commands of its own
    public static void InitTerminal()
    {
    }

    public static void TryRunCommand(string text)
    {
        var args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
        {
            return;
        }
        if (s_commands.TryGetValue(args[0], out var command))
        {
            command.m_action(new ConsoleEventArgs { Args = args });
        }
        else
        {
            Console.WriteLine("Unknown command " + args[0]);
        }
    }
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public bool m_godMode;
    public float m_lastGroundTouch;
    public bool m_carriesUnteleportable;
    private string m_lastMessage;
    public float m_maxInteractDistance = 5.0f;

    private void Awake()
    {
        s_players.Add(this);
    }

    public void OnSpawned()
    {
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public bool IsTeleportable()
    {
        return !m_carriesUnteleportable;
    }

    // a teleport ends at once: there is no area to load
    public bool IsTeleporting()
    {
        return false;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // a message repeated unchanged is shown once
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (msg != m_lastMessage)
        {
            Console.WriteLine(msg);
            m_lastMessage = msg;
        }
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) < range));
    }

    // the nearest live object within reach that shows a hover text
    public GameObject GetHoverObject()
    {
        return UnityEngine.Resources.FindObjectsOfTypeAll(typeof(Hoverable)).Cast<Component>()
            .Where(c => c.gameObject.m_live && Vector3.Distance(c.transform.position, transform.position) <= m_maxInteractDistance)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
            .FirstOrDefault()?.gameObject;
    }

    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (Location.IsInsideNoBuildLocation(pos))
        {
            Message(MessageHud.MessageType.Center, "You can't build here");
            return false;
        }
        UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    // no menu, chat or console holds the input in the stand-in
    public bool TakeInput()
    {
        return true;
    }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Normal
    }

    public void Say(Type type, string text)
    {
        Console.WriteLine(gameObject.name + ": " + text);
    }
}

public class PlayerProfile
{
    public Vector3? m_customSpawnPoint;

    public bool HaveCustomSpawnPoint()
    {
        return m_customSpawnPoint.HasValue;
    }

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_customSpawnPoint = point;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile();
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    // The game's start: the world's objects come alive in the game's order, then the local player spawns (none on a dedicated server).
    public static void StartGame(bool localPlayer)
    {
        new GameObject("_NetworkingRoot").AddComponent<ZNet>();
        var scene = new GameObject("_ZNetScene", false).AddComponent<ZNetScene>();
        foreach (var effect in new[] { "vfx_Potion_stamina_medium", "vfx_StaminaUpgrade" })
        {
            scene.m_prefabs.Add(new GameObject(effect, false).AddComponent<ParticleSystem>().gameObject);
        }
        UnityEngine.Object.Instantiate(scene.gameObject, Vector3.zero, Quaternion.identity);
        new GameObject("_HammerPieceTable", false).AddComponent<PieceTable>();
        var main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        TextInput.instance = new TextInput();
        Terminal.InitTerminal();
        if (localPlayer)
        {
            SpawnPlayer();
        }
    }

    // The local player spawns, at the start and again after a death.
    public static void SpawnPlayer()
    {
        var player = new GameObject("Player");
        player.AddComponent<PlayerController>();
        player.AddComponent<Talker>();
        Player.m_localPlayer = player.AddComponent<Player>();
        Player.m_localPlayer.OnSpawned();
    }
}
