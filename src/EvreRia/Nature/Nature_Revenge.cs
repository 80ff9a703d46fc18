/*
 * Turns mushroom picking into a server-tracked wrath cycle. A Harmony patch on the pick RPC
 * notices a completed pick on the owning client and routes a harvest message to the server. The
 * server checks it, may spawn a small creature, moves a per-world counter toward a randomly drawn
 * threshold, saves it to a text file and broadcasts the meter fraction and any stage title. The
 * server's Update drops cycles idle for 300 seconds and spawns the boss near the last harvester
 * once the threshold is reached. A ZNetScene Awake patch builds the templates and mushroom table
 * and clears all shared state before any harvest is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvreRia.Nature
{
	/// <summary>
	/// Every field below is static, so one world's cycle lives here; the scene patch resets them
	/// all when a new scene starts.
	/// </summary>
	[BepInPlugin("evreria.naturerevenge", "Nature's Revenge", "0.5.2")]
	public class Plugin : BaseUnityPlugin
	{
		internal static Plugin Mod;
		internal static string Assets;
		internal static ConfigEntry<float> Chance;
		internal static ConfigEntry<int> MinHarvest, MaxHarvest;
		internal static ConfigEntry<int> Health;
		internal static ConfigEntry<string> Extra;
		internal static ConfigEntry<bool> OriginalBossMesh, Fast, TrialTest;
		internal const string Boss = "BR_Mykorr";
		internal const string Small = "BR_Sporeling";
		/// <summary>
		/// Inactive parent of the cloned templates; Update does nothing until the scene patch
		/// creates it.
		/// </summary>
		internal static GameObject root;
		/// <summary>
		/// Keyed by Hash of a pickable prefab name, valued by the item it yields; Harvest ignores
		/// any prefab id not in this table.
		/// </summary>
		static readonly Dictionary<int, string> mushrooms = new Dictionary<int, string>();
		static ZRoutedRpc bus;
		/// <summary>
		/// Time.time deadlines: tick runs the server loop once a second, wait spaces boss placement
		/// attempts 4 seconds apart, save spaces file writes 10 seconds apart, hudUntil ends the
		/// announcement fade.
		/// </summary>
		static float tick, wait, save, hudUntil;
		static int harvested, required;
		/// <summary>
		/// Unix seconds of the last counted harvest; any cycle idle for 300 seconds or more is
		/// discarded.
		/// </summary>
		static long lastHarvest;
		static int stage;
		static string lastLoot = "";
		/// <summary>
		/// Owner id of the last harvester's player object; Update only targets a player owned by
		/// this id.
		/// </summary>
		static long chosen;
		/// <summary>
		/// Null until Load has run for the current world, which makes Load a no-op afterwards.
		/// </summary>
		static string path;
		static bool dirty;
		static float display, compactUntil, nextHud;
		/// <summary>
		/// Last acceptance time per picked object, used to drop repeats within 5 seconds.
		/// </summary>
		static readonly Dictionary<ZDOID, float> recent = new Dictionary<ZDOID, float>();
		static string notice = "";
		/// <summary>
		/// False when no graphics device exists, so a headless server skips all visuals.
		/// </summary>
		internal static bool Graphics { get { return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; } }
		/// <summary>
		/// Wall-clock time rather than Time.time, so the 300-second idle limit still applies to a
		/// cycle loaded from disk after a restart.
		/// </summary>
		static long Clock { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

		void Awake()
		{
			Mod = this;
			Assets = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
			Chance = Config.Bind("Harvest", "ChancePercent", 10f, "Chance to spawn a Sporeling (0-100).");
			MinHarvest = Config.Bind("Harvest", "MinMushrooms", 25, "Minimum harvests before Mykorr appears.");
			MaxHarvest = Config.Bind("Harvest", "MaxMushrooms", 35, "Maximum harvests before Mykorr appears.");
			Health = Config.Bind("World", "BossHP", 2800, "Base health of Mykorr.");
			Extra = Config.Bind("World", "ExtraItems", "", "Additional mushroom item prefab names, comma-separated.");
			Fast = Config.Bind("World", "FastTest", false, "100% Sporeling chance; five harvests to summon Mykorr.");
			TrialTest = Config.Bind("World", "TrialTest", false, "Mykorr starts at 10% health. For testing only.");
			OriginalBossMesh = Config.Bind("Client", "OriginalBossMesh", false, "Full 2.34-million triangle boss mesh at close range.");
			Companion.Configure(Config);
			new Harmony("evreria.naturerevenge").PatchAll();
			Logger.LogInfo("Nature's Revenge 0.5.2");
		}
		internal static void Log(string s) { Mod.Logger.LogInfo(s); }
		internal static void Error(Exception e) { Mod.Logger.LogError(e); }
		/// <summary>
		/// Runs two accumulators, h1 over even-index characters and h2 over odd ones, each step
		/// multiplying by 33 and XORing the character; unchecked lets overflow wrap. The result is
		/// compared with ZDO prefab ids in the pick patch and in Harvest.
		/// </summary>
		internal static int Hash(string s)
		{
			unchecked { int h1 = 5381, h2 = h1; for (int i = 0; i < s.Length; i += 2) { h1 = ((h1 << 5) + h1) ^ s[i]; if (i + 1 < s.Length) h2 = ((h2 << 5) + h2) ^ s[i + 1]; } return h1 + h2 * 1566083941; }
		}
		/// <summary>
		/// Swaps the named array field for an empty array of the same element type; a missing or
		/// non-array field is left alone.
		/// </summary>
		internal static void ClearArray(object obj, string key)
		{
			FieldInfo f = AccessTools.Field(obj.GetType(), key);
			if (f != null && f.FieldType.IsArray) f.SetValue(obj, Array.CreateInstance(f.FieldType.GetElementType(), 0));
		}
		/// <summary>
		/// Returns early when the name is already registered, so repeated calls add no duplicate.
		/// The clone sits under the inactive root, so it stays dormant as a template.
		/// </summary>
		static void Register(ZNetScene scene, bool boss)
		{
			Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
			string name = boss ? Boss : Small;
			if (named.ContainsKey(Hash(name))) return;
			GameObject clone = Instantiate(scene.GetPrefab(boss ? "Troll" : "Greyling"), root.transform, false);
			clone.name = name;
			clone.SetActive(false);
			Humanoid humanoid = clone.GetComponent<Humanoid>();
			humanoid.m_name = boss ? "Mykorr • Lord of Mycelium" : "Sporeling";
			humanoid.m_health = boss ? Mathf.Max(1, Health.Value) : 35f;
			humanoid.m_boss = boss;
			if (boss)
				foreach (string key in new[] { "m_walkSpeed", "m_speed", "m_runSpeed" })
				{
					FieldInfo speed = AccessTools.Field(typeof(Character), key);
					if (speed != null && speed.FieldType == typeof(float)) speed.SetValue(humanoid, key == "m_runSpeed" ? 2.1f : 1.55f);
				}
			humanoid.m_deathEffects = new EffectList();
			foreach (string key in new[] { "m_defaultItems", "m_randomWeapon", "m_randomArmor", "m_randomShield", "m_randomSets" })
				ClearArray(humanoid, key);
			CharacterDrop drop = clone.GetComponent<CharacterDrop>();
			// DestroyImmediate removes the drop component right away, before the template is
			// registered.
			if (drop) DestroyImmediate(drop);
			foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true)) source.enabled = false;
			CapsuleCollider body = clone.GetComponent<CapsuleCollider>();
			if (body)
			{
				body.height = boss ? 5.2f : .78f;
				body.radius = boss ? 1.32f : .24f;
				// Centering at half the height puts the capsule's bottom at the pivot, for example
				// 2.6 for the boss's 5.2.
				body.center = Vector3.up * body.height * .5f;
			}
			clone.AddComponent<Brain>().boss = boss;
			// Active itself but still hidden by the inactive root, so copies made with Spawn come
			// out active.
			clone.SetActive(true);
			named.Add(Hash(name), clone);
			scene.m_prefabs.Add(clone);
			Log("[BR Visual] Registered " + name);
		}

		/// <summary>
		/// Returns 0 when there is no network or no server peer; callers treat 0 as no one to send
		/// to or accept from.
		/// </summary>
		internal static long ServerPeerId()
		{
			if (!ZNet.instance) return 0;
			if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
			var peer = ZNet.instance.GetServerPeer();
			return peer != null ? peer.m_uid : 0;
		}
		/// <summary>
		/// Registers the handlers once per ZRoutedRpc instance and again only when the instance is
		/// replaced.
		/// </summary>
		internal static void EnsureBus()
		{
			if (ZRoutedRpc.instance == null || bus == ZRoutedRpc.instance) return;
			bus = ZRoutedRpc.instance;
			bus.Register<ZPackage>("BR_Harvest_01", Harvest);
			bus.Register<ZPackage>("BR_Notice_01", Show);
			bus.Register<ZPackage>("BR_Death_01", Death);
			Companion.RegisterRpc(bus);
		}
		internal static void DeathSignal(Vector3 p, bool boss)
		{
			ZPackage package = new ZPackage(); package.Write(p); package.Write(boss);
			bus.InvokeRoutedRPC(0L, "BR_Death_01", package);
		}
		/// <summary>
		/// Plays the effect only on clients with graphics and a local player within 75 m of the
		/// death.
		/// </summary>
		static void Death(long sender, ZPackage z)
		{
			if (!Graphics || !Player.m_localPlayer) return;
			Vector3 p = z.ReadVector3(); bool boss = z.ReadBool();
			if (Vector3.Distance(Player.m_localPlayer.transform.position, p) < 75f) Rig.Fall(p, boss);
		}

		/// <summary>
		/// An existing object must match the prefab, belong to the sender and lie within 2 m of the
		/// reported spot. An object that is gone needs a player owned by the claimed peer within 5
		/// m, and the sender must be that peer or the server.
		/// </summary>
		static void Harvest(long sender, ZPackage pack)
		{
			if (!ZNet.instance || !ZNet.instance.IsServer()) return;
			ZDOID id = pack.ReadZDOID();
			long peer = pack.ReadLong(); Vector3 p = pack.ReadVector3(); int prefab = pack.ReadInt();
			string loot;
			if (!mushrooms.TryGetValue(prefab, out loot)) return;
			ZDO z = ZDOMan.instance.GetZDO(id);
			if (z != null) { if (z.GetPrefab() != prefab || z.GetOwner() != sender || Vector3.Distance(z.GetPosition(), p) >= 2f) return; }
			else
			{
				bool claimed = false;
				foreach (Player player in Player.GetAllPlayers()) if (player && player.GetComponent<ZNetView>().GetZDO()?.GetOwner() == peer && Vector3.Distance(player.transform.position, p) < 5f) { claimed = true; break; }
				if (!claimed || (sender != peer && sender != ServerPeerId())) return;
			}
			float last; if (recent.TryGetValue(id, out last) && Time.time - last < 5f) return;
			recent[id] = Time.time;
			// Loaded here as well, since a harvest can arrive before Update's first load.
			Load();
			// With the default 10 percent, a roll below 10 out of 100 spawns a Sporeling 0.12 m
			// above the pick point.
			if (Fast.Value || UnityEngine.Random.value * 100f < Mathf.Clamp(Chance.Value, 0f, 100f)) Spawn(false, p + Vector3.up * .12f, loot);
			// Runs before counting, so a harvest after a long pause starts a new cycle instead of
			// extending the old one.
			if (harvested > 0 && Clock - lastHarvest >= 300) ResetCycle();
			chosen = peer;
			lastLoot = loot;
			// Draws a new threshold at the first harvest of a cycle and after every reset.
			if (required <= 0) required = NewThreshold();
			lastHarvest = Clock;
			harvested = Math.Min(required, harvested + 1);
			dirty = true;
			// Stage is the quarter reached: with required 28 and harvested 14, 14*4/28 = 2. Titles
			// show only when the stage rises, and stage 4 needs harvested to equal required.
			int next = Math.Min(4, harvested * 4 / required);
			string title = "";
			if (next > stage)
			{
				stage = next;
				title = new[] { "", "The ground trembles beneath you…", "The mycelium senses your footsteps.", "The forest holds its breath.", "THE MYCELIUM AWAKENS" }[stage];
			}
			// Sent on every harvest; an empty title only refreshes the meter.
			Broadcast(title);
			Save();
		}
		/// <summary>
		/// Saves the item name and a millisecond birth time on the object; the boss's health is
		/// also set directly from the config.
		/// </summary>
		internal static void Spawn(bool boss, Vector3 p, string loot = "")
		{
			GameObject instance = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(boss ? Boss : Small), p, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
			ZDO z = instance.GetComponent<ZNetView>().GetZDO(); z.Set("br_item", loot); z.Set("br_birth", (long)(Brain.Now * 1000.0));
			if (boss) instance.GetComponent<Character>().SetHealth(Mathf.Max(1, Health.Value));
		}

		/// <summary>
		/// Accepts four or five pipe-separated fields. The saved cycle is kept only if the counts
		/// are positive and the last harvest was under 300 seconds ago; otherwise the cycle is
		/// reset and marked dirty so the next save overwrites the file.
		/// </summary>
		static void Load()
		{
			if (path != null) return;
			object uid = AccessTools.Method(typeof(ZNet), "GetWorldUID", Type.EmptyTypes)?.Invoke(ZNet.instance, null);
			// Without a world id from GetWorldUID, the file name uses "local".
			path = Path.Combine(Paths.ConfigPath, "BR-HarvestWrath-" + (uid ?? "local") + ".txt");
			if (File.Exists(path))
			{
				string[] s = File.ReadAllText(path).Split('|');
				if ((s.Length == 4 || s.Length == 5) && int.TryParse(s[0], out harvested) && int.TryParse(s[1], out required) && long.TryParse(s[2], out lastHarvest) && long.TryParse(s[3], out chosen) && required > 0 && harvested > 0 && Clock - lastHarvest < 300)
				{
					harvested = Math.Min(harvested, required);
					stage = Math.Min(4, harvested * 4 / required);
					// The saved item is kept only if it still yields from a known mushroom.
					lastLoot = s.Length == 5 && IsHarvestMushroom(s[4]) ? s[4] : "";
				}
				else ResetCycle();
			}
		}
		/// <summary>
		/// If the write fails, dirty stays true and the next save tries again.
		/// </summary>
		static void Save()
		{
			if (!dirty || path == null) return;
			try { File.WriteAllText(path, harvested + "|" + required + "|" + lastHarvest + "|" + chosen + "|" + lastLoot); dirty = false; }
			catch (Exception e) { Error(e); }
		}
		/// <summary>
		/// With the default 25 and 35, Random.Range(25, 36) yields 25 to 35, since the integer
		/// upper bound is excluded; max is raised to at least min.
		/// </summary>
		static int NewThreshold()
		{
			if (Fast.Value) return 5;
			int min = Mathf.Clamp(MinHarvest.Value, 1, 9999);
			int max = Mathf.Clamp(MaxHarvest.Value, min, 9999);
			return UnityEngine.Random.Range(min, max + 1);
		}
		static void ResetCycle()
		{
			stage = required = harvested = 0; lastHarvest = 0; chosen = 0; lastLoot = ""; dirty = true;
		}
		/// <summary>
		/// With required 28 and harvested 7 the fraction is 0.25; a reset cycle sends 0, which
		/// hides the meter.
		/// </summary>
		static void Broadcast(string title, long peer = 0)
		{
			ZPackage package = new ZPackage();
			package.Write(required > 0 ? (float)harvested / required : 0f);
			package.Write(title);
			bus.InvokeRoutedRPC(peer, "BR_Notice_01", package);
		}
		/// <summary>
		/// Ignores packets not sent by the server. An empty title keeps the current announcement
		/// and only keeps the meter up for 18 more seconds.
		/// </summary>
		static void Show(long sender, ZPackage z)
		{
			long server = ServerPeerId();
			if (!Graphics || server == 0 || sender != server) return;
			display = Mathf.Clamp01(z.ReadSingle());
			string text = z.ReadString();
			if (text != "") { notice = text; hudUntil = Time.time + 6; }
			compactUntil = Time.time + 18;
		}
		/// <summary>
		/// The meter hides 18 seconds after the last broadcast; the server repeats one every 8
		/// seconds while a cycle is active.
		/// </summary>
		void OnGUI()
		{
			if (!Player.m_localPlayer) { WrathHud.Restore(); return; }
			WrathHud.Draw(display > 0 && Time.time < compactUntil ? display : 0f);
			if (Time.time < hudUntil) WrathHud.Notice(notice, Mathf.Clamp01(hudUntil - Time.time));
		}
		/// <summary>
		/// Every peer runs the bus and client tick each frame; the rest runs only on the server, at
		/// most once a second.
		/// </summary>
		void Update()
		{
			if (!ZNetScene.instance || !ZNet.instance || !root) return;
			EnsureBus();
			Companion.ClientTick();
			if (!ZNet.instance.IsServer() || Time.time < tick) return;
			tick = Time.time + 1f; Load();
			// Entries older than 10 seconds have passed the 5-second repeat window and are
			// dropped.
			if (Time.time >= save) { Save(); save = Time.time + 10f; List<ZDOID> old = new List<ZDOID>(); foreach (var entry in recent) if (Time.time - entry.Value > 10f) old.Add(entry.Key); foreach (var id in old) recent.Remove(id); }
			if (harvested <= 0) return;
			// An idle cycle is cleared, saved and broadcast as 0 so clients hide the meter.
			if (Clock - lastHarvest >= 300) { ResetCycle(); Save(); Broadcast(""); return; }
			if (Time.time >= nextHud) { nextHud = Time.time + 8; Broadcast(""); }
			if (harvested < required || Player.GetAllPlayers().Count == 0) return;
			if (Time.time < wait) return;
			wait = Time.time + 4f;
			Player victim = null;
			// Picks the first player owned by the last harvester who is alive and at or below
			// height 3000.
			foreach (Player candidate in Player.GetAllPlayers()) if (candidate && !candidate.IsDead() && candidate.transform.position.y <= 3000f && candidate.GetComponent<ZNetView>().GetZDO()?.GetOwner() == chosen) { victim = candidate; break; }
			if (!victim) return;
			// Tries 16 random points 12 to 21 m from the player. A point is rejected if
			// Brain.Ground fails, it lies below height 30.1, or solid geometry blocks a 1.45 m
			// capsule from 1.6 to 4 m above it. If every try fails, it tries again after the
			// 4-second wait.
			for (int attempt = 0; attempt < 16; ++attempt)
			{
				Vector3 p = victim.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f) * Vector3.forward * UnityEngine.Random.Range(12f, 21f);
				if (!Brain.Ground(ref p, 7f) || p.y < 30.1f || Physics.CheckCapsule(p + Vector3.up * 1.6f, p + Vector3.up * 4f, 1.45f, LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore)) continue;
				// The cycle resets only once the boss is actually placed.
				Spawn(true, p, lastLoot); ResetCycle(); Broadcast("MYKORR  •  THE FOREST RECLAIMS ITS OWN"); Save(); return;
			}
		}

		/// <summary>
		/// Builds root first, because Register parents the templates under it. The mushroom table
		/// holds items whose names contain "mushroom", two named items and any configured extras.
		/// EnsureBus runs last.
		/// </summary>
		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		class Scene
		{
			static void Postfix(ZNetScene __instance)
			{
				hudUntil = compactUntil = nextHud = 0;
				root = new GameObject("BR Templates"); root.SetActive(false);
				Register(__instance, false); Register(__instance, true); Wall.Register(__instance, root.transform);
				Companion.Register(__instance, root.transform, (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance));
				Companion.Reset();
				mushrooms.Clear(); recent.Clear(); lastLoot = ""; path = null; harvested = required = 0; lastHarvest = 0; save = tick = wait = 0; dirty = false; chosen = 0; stage = 0; display = 0;
				WrathHud.Restore();
				// Extra names are trimmed and matched without regard to case.
				HashSet<string> extra = new HashSet<string>(Array.ConvertAll(Extra.Value.Split(','), n => n.Trim()), StringComparer.OrdinalIgnoreCase);
				FieldInfo itemField = AccessTools.Field(typeof(Pickable), "m_itemPrefab");
				foreach (GameObject prefab in __instance.m_prefabs)
				{
					if (!prefab) continue;
					Pickable pick = prefab.GetComponent<Pickable>();
					if (!pick) continue;
					GameObject item = itemField != null ? itemField.GetValue(pick) as GameObject : null;
					if (!item) continue;
					string name = item.name;
					if (name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0 || name == "JotunPuffs" || name == "Magecap" || extra.Contains(name)) { mushrooms[Hash(prefab.name)] = name; Log(prefab.name + " -> " + name); }
				}
				Log("Mushroom types: " + mushrooms.Count);
				try { NativeSound.Cache(__instance); }
				catch (Exception e) { Error(e); }
				EnsureBus();
			}
		}
		[HarmonyPatch(typeof(ZNet), "Shutdown")]
		class Shutdown
		{
			/// <summary>
			/// Saves pending progress before the network shuts down.
			/// </summary>
			static void Prefix() { Save(); }
		}
		internal static bool IsHarvestMushroom(string item) { return !string.IsNullOrEmpty(item) && mushrooms.ContainsValue(item); }

		/// <summary>
		/// The prefix records a pick only when this peer owns a valid mushroom that is not yet
		/// picked. The postfix sends it if the pick stuck, shown by m_picked, the ZDO "picked"
		/// flag, or the object being gone. The done flag stops a second send.
		/// </summary>
		[HarmonyPatch(typeof(Pickable), "RPC_Pick")]
		class Pick
		{
			static readonly FieldInfo picked = AccessTools.Field(typeof(Pickable), "m_picked");
			internal class Record { internal ZDO z; internal ZDOID id; internal int type; internal Vector3 pos; internal bool done; }
			static void Prefix(Pickable __instance, out Record __state)
			{
				__state = null;
				ZNetView view = __instance.GetComponent<ZNetView>();
				if (!view || !view.IsValid() || !view.IsOwner() || !mushrooms.ContainsKey(view.GetZDO().GetPrefab()) || picked == null || (bool)picked.GetValue(__instance)) return;
				__state = new Record { id = view.GetZDO().m_uid, type = view.GetZDO().GetPrefab(), z = view.GetZDO(), pos = __instance.transform.position };
			}
			static void Postfix(Pickable __instance, Record __state, long __0)
			{
				if (__state == null || __state.done) return;
				if (__instance && !(bool)picked.GetValue(__instance))
				{
					ZNetView v = __instance.GetComponent<ZNetView>();
					if (v && v.IsValid() && !__state.z.GetBool("picked")) return;
				}
				__state.done = true;
				ZPackage package = new ZPackage(); package.Write(__state.id); package.Write(__0); package.Write(__state.pos); package.Write(__state.type);
				// __0 is the patched method's first argument and is sent as the harvesting peer;
				// nothing is sent without a server peer.
				EnsureBus(); long server = ServerPeerId(); if (bus != null && server != 0) bus.InvokeRoutedRPC(server, "BR_Harvest_01", package);
			}
		}
	}

	/// <summary>
	/// Moves age from 0 to 1 over 3.8 seconds for a boss or 1.1 seconds otherwise, passes it to the
	/// rig's collapse, then destroys its object.
	/// </summary>
	public sealed class Wither : MonoBehaviour
	{
		Rig rig; float age;
		bool big;
		internal void Init(Rig r, bool boss) { rig = r; big = boss; Fx.Impact(transform.position, 8, boss ? 5 : 1, Vector3.up); }
		void Update()
		{
			age += Time.deltaTime / (big ? 3.8f : 1.1f);
			rig.Collapse(Mathf.Clamp01(age));
			if (age >= 1) Destroy(gameObject);
		}
	}

	/// <summary>
	/// Draws the wrath bar in the top-right corner, shifts the small minimap down to make room, and
	/// fades in the announcements.
	/// </summary>
	internal static class WrathHud
	{
		static readonly FieldInfo smallRoot = AccessTools.Field(typeof(Minimap), "m_smallRoot");
		static Texture2D frame, fill;
		static GUIStyle title, announcement;
		static RectTransform shifted;
		static Vector2 original, applied;
		static float amount, lastTime;
		static bool attempted;
		/// <summary>
		/// Throws IOException when decoding fails; Draw makes only one attempt and falls back to a
		/// box and a white texture.
		/// </summary>
		static Texture2D Load(string name)
		{
			Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(Plugin.Assets, name + ".png")), true)) throw new IOException(name);
			return texture;
		}
		/// <summary>
		/// Moves the map back only if it still sits where MoveMap put it, so moves made elsewhere
		/// are kept.
		/// </summary>
		internal static void Restore()
		{
			if (shifted && Vector2.Distance(shifted.anchoredPosition, applied) < .5f) shifted.anchoredPosition = original;
			shifted = null;
		}
		/// <summary>
		/// Skips a map wider or taller than 65 percent of the screen. If the map moved since the
		/// last shift, that new spot becomes the original.
		/// </summary>
		static void MoveMap(float offset)
		{
			if (!Minimap.instance || smallRoot == null) return;
			object value = smallRoot.GetValue(Minimap.instance);
			RectTransform root = value is GameObject go ? go.transform as RectTransform : value as RectTransform;
			if (!root || !root.gameObject.activeInHierarchy) return;
			Canvas canvas = root.GetComponentInParent<Canvas>();
			float scale = canvas ? Mathf.Max(.1f, canvas.scaleFactor) : 1;
			if (root.rect.width * scale > Screen.width * .65f || root.rect.height * scale > Screen.height * .65f) return;
			if (shifted != root) { Restore(); shifted = root; original = root.anchoredPosition; }
			else if (Vector2.Distance(root.anchoredPosition, applied) > .5f) original = root.anchoredPosition;
			// Dividing by the canvas scale makes the shift equal to the bar height in screen
			// pixels.
			applied = original - Vector2.up * (offset / scale);
			root.anchoredPosition = applied;
		}
		internal static void Draw(float target)
		{
			if (Event.current.type != EventType.Repaint) return;
			if (target <= 0) { amount = 0; Restore(); return; }
			if (!attempted)
			{
				attempted = true;
				try { frame = Load("wrath_frame"); fill = Load("wrath_fill"); }
				catch (Exception e) { Plugin.Error(e); }
			}
			// At 1080 pixels high, width is 248.4, inside 194 to 330, and height is 248.4*172/760,
			// about 56.2.
			float width = Mathf.Clamp(Screen.height * .23f, 194, 330), height = width * 172f / 760f;
			float left = Screen.width - width - 12, top = 5f;
			MoveMap(height + 6);
			float now = Time.unscaledTime;
			// Eases 1.4 units per second, with each frame's step capped at 0.1 seconds, so filling
			// from 0 to 0.5 takes about 0.36 seconds.
			amount = Mathf.MoveTowards(amount, target, Mathf.Min(.1f, Mathf.Max(0, now - lastTime)) * 1.4f);
			lastTime = now;
			Color oldColor = GUI.color;
			GUI.color = Color.white;
			if (frame) GUI.DrawTexture(new Rect(left, top, width, height), frame); else GUI.Box(new Rect(left, top, width, height), "");
			if (title == null) title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
			title.fontSize = Mathf.Clamp(Mathf.RoundToInt(width * .062f), 12, 20);
			GUI.color = new Color(1, .87f, .61f);
			GUI.Label(new Rect(left, top + height * .12f, width, height * .34f), "NATURE'S WRATH", title);
			float pct = Mathf.Clamp01(amount);
			// Green blends to amber up to 0.55, then amber to red up to 1.
			GUI.color = pct < .55f ? Color.Lerp(new Color(.21f, .72f, .14f), new Color(1, .78f, .16f), pct / .55f) : Color.Lerp(new Color(1, .78f, .16f), new Color(.92f, .15f, .1f), (pct - .55f) / .45f);
			Rect bar = new Rect(left + width * .094f, top + height * .52f, width * .812f * pct, height * .21f);
			// Texture coordinates cut the fill at pct instead of squashing the whole image.
			if (bar.width > 0) GUI.DrawTextureWithTexCoords(bar, fill ? fill : Texture2D.whiteTexture, new Rect(0, 0, pct, 1));
			GUI.color = oldColor;
		}
		internal static void Notice(string text, float alpha)
		{
			if (Event.current.type != EventType.Repaint || text == "") return;
			if (announcement == null) announcement = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
			announcement.fontSize = Mathf.Clamp(Screen.height / 32, 20, 40);
			// A black copy drawn one pixel left and two down acts as a shadow; both copies fade
			// with alpha.
			float x = Screen.width * .5f, y = Screen.height * .18f; Color o = GUI.color; GUI.color = new Color(0, 0, 0, .9f * alpha);
			GUI.Label(new Rect(x - 601, y + 2, 1200, 64), text, announcement); GUI.color = new Color(1, .83f, .46f, alpha); GUI.Label(new Rect(x - 600, y, 1200, 64), text, announcement); GUI.color = o;
		}
	}
}
