// Stand-in for Valheim's game assembly (assembly_valheim.dll), which no registry serves: the
// network objects (ZDOID, ZDO, ZNetView), pieces, containers, items and GUIs that the plugin and
// the mod stand-ins use. A ZDO keeps its values in memory; there is no network.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = default;
    private static uint _next;

    public ZDOID(long userId, uint id) { UserID = userId; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    internal static ZDOID Next() => new ZDOID(ZDO.LocalPeer, ++_next);

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    /// <summary>This peer's id; a ZDO owned by any other id is another peer's.</summary>
    public const long LocalPeer = 1;

    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    private long _owner = LocalPeer;

    public ZDOID m_uid = ZDOID.Next();

    public bool IsOwner() => _owner == LocalPeer;
    public void SetOwner(long uid) => _owner = uid;

    private T Get<T>(string name, T defaultValue) => _values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);

    public void Set(string name, string value) => _values[name] = value;
    public void Set(string name, int value) => _values[name] = value;
    public void Set(string name, long value) => _values[name] = value;
    public void Set(string name, bool value) => _values[name] = value;
    public void Set(string name, ZDOID value) => _values[name] = value;
}

/// <summary>Gets a fresh ZDO when it awakes and loses it when destroyed, as a network view does.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO _zdo;

    private void Awake() => _zdo = new ZDO();
    private void OnDestroy() => _zdo = null;

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();
}

public class Piece : MonoBehaviour { }

public class Container : MonoBehaviour { }

public class Hud : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui _instance;

    private void Awake() => _instance = this;

    public static bool IsVisible() => _instance != null && _instance.gameObject.activeInHierarchy;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}
