// Stand-in for the host game's networking: ZDO (one networked object's data), ZDOMan, ZNetView,
// ZNetScene (prefabs by name and hash), ZNet, ZPackage and ZRoutedRpc. Server and local player
// share one process, so routed calls to this session or to everybody reach the handlers here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
	/// <summary>A hash that stays the same between runs; prefab ids and ZDO keys use it.</summary>
	public static int GetStableHashCode(this string s)
	{
		unchecked { int h1 = 5381, h2 = h1; for (int i = 0; i < s.Length; i += 2) { h1 = ((h1 << 5) + h1) ^ s[i]; if (i + 1 < s.Length) h2 = ((h2 << 5) + h2) ^ s[i + 1]; } return h1 + h2 * 1566083941; }
	}
}

public struct ZDOID : IEquatable<ZDOID>
{
	public long UserID { get; }
	public uint ID { get; }
	public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
	public static ZDOID None => default;
	public bool IsNone() => UserID == 0 && ID == 0;
	public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
	public override bool Equals(object o) => o is ZDOID z && Equals(z);
	public override int GetHashCode() => HashCode.Combine(UserID, ID);
	public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
	public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
	public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
	public ZDOID m_uid;
	long owner;
	int prefab;
	Vector3 position;
	readonly Dictionary<int, float> floats = new Dictionary<int, float>();
	readonly Dictionary<int, int> ints = new Dictionary<int, int>();
	readonly Dictionary<int, long> longs = new Dictionary<int, long>();
	readonly Dictionary<int, string> strings = new Dictionary<int, string>();
	readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();

	internal ZDO(ZDOID id, Vector3 position, int prefab, long owner) { m_uid = id; this.position = position; this.prefab = prefab; this.owner = owner; }
	public long GetOwner() => owner;
	public void SetOwner(long uid) => owner = uid;
	public int GetPrefab() => prefab;
	public Vector3 GetPosition() => position;
	public void SetPosition(Vector3 pos) => position = pos;

	static T Get<T>(Dictionary<int, T> store, int hash, T fallback) => store.TryGetValue(hash, out T v) ? v : fallback;
	public float GetFloat(string name, float defaultValue = 0) => Get(floats, name.GetStableHashCode(), defaultValue);
	public int GetInt(string name, int defaultValue = 0) => Get(ints, name.GetStableHashCode(), defaultValue);
	public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
	public long GetLong(int hash, long defaultValue = 0) => Get(longs, hash, defaultValue);
	public string GetString(string name, string defaultValue = "") => Get(strings, name.GetStableHashCode(), defaultValue);
	public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(vectors, name.GetStableHashCode(), defaultValue);
	/// <summary>Booleans are kept as ints, 1 for true.</summary>
	public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
	public void Set(string name, float value) => floats[name.GetStableHashCode()] = value;
	public void Set(string name, int value) => ints[name.GetStableHashCode()] = value;
	public void Set(string name, long value) => longs[name.GetStableHashCode()] = value;
	public void Set(string name, string value) => strings[name.GetStableHashCode()] = value;
	public void Set(string name, Vector3 value) => vectors[name.GetStableHashCode()] = value;
	public void Set(string name, bool value) => Set(name, value ? 1 : 0);
}

public class ZDOMan
{
	public static ZDOMan instance { get; private set; }
	static long sessionID;
	uint next;
	readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

	public ZDOMan(long sessionId) { sessionID = sessionId; instance = this; }
	public static long GetSessionID() => sessionID;
	public ZDO CreateNewZDO(Vector3 position, int prefab)
	{
		var zdo = new ZDO(new ZDOID(sessionID, ++next), position, prefab, sessionID);
		m_objectsByID[zdo.m_uid] = zdo;
		return zdo;
	}
	public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
	/// <summary>Only the owner may destroy; the object showing it goes too.</summary>
	public void DestroyZDO(ZDO zdo)
	{
		if (zdo.GetOwner() != sessionID || !m_objectsByID.Remove(zdo.m_uid)) return;
		ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
		if (view) UnityEngine.Object.Destroy(view.gameObject);
	}
}

public class ZNetView : MonoBehaviour
{
	public bool m_persistent;
	ZDO zdo;

	void Awake()
	{
		if (ZDOMan.instance == null) return;
		string name = gameObject.name.EndsWith("(Clone)") ? gameObject.name.Substring(0, gameObject.name.Length - 7) : gameObject.name;
		zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.GetStableHashCode());
		if (ZNetScene.instance) ZNetScene.instance.m_instances[zdo] = this;
	}
	void OnDestroy() { if (zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(zdo); }
	public bool IsValid() => zdo != null && ZDOMan.instance?.GetZDO(zdo.m_uid) == zdo;
	public bool IsOwner() => IsValid() && zdo.GetOwner() == ZDOMan.GetSessionID();
	public ZDO GetZDO() => zdo;
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance { get; private set; }
	public List<GameObject> m_prefabs = new List<GameObject>();
	readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
	internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

	void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
	}
	void OnDestroy() { if (instance == this) instance = null; }
	public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
	public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
	internal ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
	/// <summary>Removes a networked object with its data; others are just destroyed.</summary>
	public void Destroy(GameObject go)
	{
		ZNetView view = go.GetComponent<ZNetView>();
		if (view && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
		else UnityEngine.Object.Destroy(go);
	}
	/// <summary>Owners write their objects' positions to the shared data each frame.</summary>
	void Update()
	{
		foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToArray())
			if (pair.Value && pair.Value.IsOwner()) pair.Key.SetPosition(pair.Value.transform.position);
	}
}

public class ZNetPeer
{
	public long m_uid;
	public ZNetPeer(long uid) => m_uid = uid;
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance { get; private set; }
	public bool m_isServer = true;
	public long m_worldUID;
	/// <summary>Network time when the session began; it runs on with Time.time.</summary>
	public DateTime m_startTime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
	/// <summary>Connected peers; a client holds the server here.</summary>
	public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

	void Awake() => instance = this;
	void OnDestroy() => Shutdown();
	public bool IsServer() => m_isServer;
	public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
	public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
	public DateTime GetTime() => m_startTime.AddSeconds(Time.time);
	public long GetWorldUID() => m_worldUID;
	/// <summary>
	/// This stub only clears the peers and the instance. In the game, shutting down a server also
	/// saves the world and closes the connections.
	/// </summary>
	public void Shutdown()
	{
		m_peers.Clear();
		if (instance == this) instance = null;
	}
}

public class ZPackage
{
	readonly MemoryStream stream;
	readonly BinaryWriter writer;
	readonly BinaryReader reader;
	public ZPackage() : this(new byte[0]) { }
	public ZPackage(byte[] data)
	{
		stream = new MemoryStream();
		stream.Write(data, 0, data.Length);
		stream.Position = 0;
		writer = new BinaryWriter(stream);
		reader = new BinaryReader(stream);
	}
	public byte[] GetArray() => stream.ToArray();
	public void Write(int v) => writer.Write(v);
	public void Write(long v) => writer.Write(v);
	public void Write(float v) => writer.Write(v);
	public void Write(bool v) => writer.Write(v);
	public void Write(string v) => writer.Write(v ?? "");
	public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
	public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
	public int ReadInt() => reader.ReadInt32();
	public long ReadLong() => reader.ReadInt64();
	public float ReadSingle() => reader.ReadSingle();
	public bool ReadBool() => reader.ReadBoolean();
	public string ReadString() => reader.ReadString();
	public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
	public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
}

public class ZRoutedRpc
{
	/// <summary>Target that reaches every peer.</summary>
	public const long Everybody = 0;
	public static ZRoutedRpc instance { get; private set; }
	readonly Dictionary<int, Action<long, ZPackage>> handlers = new Dictionary<int, Action<long, ZPackage>>();

	/// <summary>
	/// The server flag is ignored in this stub, unlike Valheim, whose router keeps it to decide how
	/// calls are forwarded between peers.
	/// </summary>
	public ZRoutedRpc(bool server) => instance = this;
	public void Register<T>(string name, Action<long, T> handler) where T : ZPackage => handlers[name.GetStableHashCode()] = (sender, p) => handler(sender, (T)p);
	/// <summary>A call to everybody or to this session runs here, on a fresh copy of the package;
	/// one to a peer outside this process goes nowhere.</summary>
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		ZPackage package = parameters.OfType<ZPackage>().Select(p => new ZPackage(p.GetArray())).FirstOrDefault() ?? new ZPackage();
		long self = ZDOMan.GetSessionID();
		if (targetPeerID != Everybody && targetPeerID != self) return;
		if (handlers.TryGetValue(methodName.GetStableHashCode(), out var handler)) handler(self, package);
	}
}
