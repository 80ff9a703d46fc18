/*
 * Builds a hosted game world for the plug-in and drives it as the player would. Start clears the
 * engine, seeds the random source and, on the first call in the process only, writes the config
 * and loads the plug-in. Host then builds sleeping prefab templates, the network root, a local
 * player, 42 plants and a ring of 12 trees from them. Run steps 50 ms frames and after each
 * records newly drawn texts and creatures whose br_seed changed, while Pick, Repeat, Gather, Hit
 * and Use act for the player; Repeat needs an earlier pick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EvreRia.Nature;
using HarmonyLib;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// The host's part: loads the plug-in as the loader does, starts a world with the host's
	/// prefabs and a local player on the server, and drives frames, picks, hits and item use.
	/// </summary>
	public class World
	{
		public Plugin Plugin { get; private set; }
		public Player Player { get; private set; }
		public ZNetScene Scene { get; private set; }
		public MessageHud Hud { get; private set; }
		public List<Pickable> Pickables { get; } = new List<Pickable>();
		public List<TreeBase> Trees { get; } = new List<TreeBase>();
		/// <summary>Every distinct text the GUI drew while running, and each skill a creature began.</summary>
		public List<string> Shown { get; } = new List<string>();
		public List<string> Skills { get; } = new List<string>();
		readonly Dictionary<ZDO, int> seeds = new Dictionary<ZDO, int>();
		Pickable last;
		GameObject prefabs;
		/// <summary>
		/// Static, so later Start calls reuse the first plug-in and write none of their settings.
		/// </summary>
		static Plugin loaded;
		const long WorldUid = 424242;
		/// <summary>The plug-in's harvest file for this world.</summary>
		public static string Saved => Path.Combine(Paths.ConfigPath, "BR-HarvestWrath-" + WorldUid + ".txt");

		/// <summary>The loader loads the plug-in once per process; settings are lines
		/// "Section.Key=value" written to its config before that.</summary>
		public static World Start(string folder, bool graphics, params string[] settings)
		{
			// Kills every root object not marked kept, so each Start begins from an emptied scene;
			// the fixed seed makes runs repeatable.
			Engine.Clear();
			UnityEngine.Random.InitState(7);
			SystemInfo.graphicsDeviceType = graphics ? UnityEngine.Rendering.GraphicsDeviceType.Vulkan : UnityEngine.Rendering.GraphicsDeviceType.Null;
			Physics.GroundHeight = 32;
			var world = new World();
			if (!loaded)
			{
				Paths.ConfigPath = Path.Combine(folder, "config");
				Directory.CreateDirectory(Paths.ConfigPath);
				// Split at the first dot only, so "A.B=1.5" writes the lines "[A]" and "B=1.5"; a
				// setting with no dot has no second part and throws.
				File.WriteAllLines(Path.Combine(Paths.ConfigPath, "evreria.naturerevenge.cfg"), settings.Select(s => s.Split('.', 2)).SelectMany(s => new[] { "[" + s[0] + "]", s[1] }));
				loaded = (Plugin)Chainloader.LoadPlugin(typeof(Plugin), typeof(Plugin).Assembly.Location);
			}
			world.Plugin = loaded;
			world.Host();
			return world;
		}

		static T Add<T>(GameObject go, Action<T> setup = null) where T : Component
		{
			T c = go.AddComponent<T>();
			setup?.Invoke(c);
			return c;
		}
		/// <summary>Components are set up while the object is asleep, as a scene file would.</summary>
		static GameObject Make(string name, Transform parent, Action<GameObject> build)
		{
			var go = new GameObject(name);
			// Asleep while build adds components, so each Awake sees them configured; under the
			// inactive Prefabs root the object stays asleep even after SetActive(true), so only
			// its clones ever wake.
			go.SetActive(false);
			if (parent) go.transform.SetParent(parent, false);
			build(go);
			go.SetActive(true);
			return go;
		}
		GameObject Item(string name, float food, int stack) => Make(name, prefabs.transform, go =>
		{
			go.layer = LayerMask.NameToLayer("item");
			Add<ZNetView>(go);
			Add<ItemDrop>(go, d => { d.m_itemData.m_shared.m_name = name; d.m_itemData.m_shared.m_food = food; d.m_itemData.m_shared.m_maxStackSize = stack; });
		});
		GameObject Plant(string name, GameObject item) => Make(name, prefabs.transform, go => { Add<ZNetView>(go); Add<Pickable>(go, p => p.m_itemPrefab = item); });
		GameObject Creature<T>(string name, float health, float height) where T : Character => Make(name, prefabs.transform, go =>
		{
			go.layer = LayerMask.NameToLayer("character");
			Add<ZNetView>(go);
			Add<T>(go, c => { c.m_name = name; c.m_health = health; });
			// Centre at half the height, so a Troll 4 high rests on its origin with centre (0, 2,
			// 0).
			Add<CapsuleCollider>(go, c => { c.height = height; c.center = Vector3.up * height / 2; });
			if (typeof(T) != typeof(Player)) { Add<MonsterAI>(go); Add<CharacterDrop>(go); Add<AudioSource>(go); }
			Make("Visual", go.transform, v => { Add<MeshFilter>(v); Add<MeshRenderer>(v); });
		});

		GameObject Tree(string name) => Make(name, prefabs.transform, go =>
		{
			go.layer = LayerMask.NameToLayer("static_solid");
			Add<TreeBase>(go);
			// A trunk 8 high and 0.4 in radius resting on its origin; Program counts a tree as
			// standing while this collider is enabled.
			Add<CapsuleCollider>(go, c => { c.radius = .4f; c.height = 8; c.center = Vector3.up * 4; });
			Make("Leaves", go.transform, v => { Add<MeshFilter>(v); Add<MeshRenderer>(v); });
		});

		void Host()
		{
			prefabs = new GameObject("Prefabs");
			prefabs.SetActive(false);
			GameObject mushroom = Item("Mushroom", 15, 50), yellow = Item("MushroomYellow", 10, 50), wood = Item("Wood", 0, 50);
			var all = new List<GameObject> { mushroom, yellow, wood, Plant("Pickable_Mushroom", mushroom), Plant("Pickable_Mushroom_yellow", yellow), Plant("Pickable_Branch", wood),
				Creature<Humanoid>("Troll", 600, 4), Creature<Humanoid>("Greyling", 20, 1), Creature<Player>("Player", 100, 1.8f) };
			Make("_NetSceneRoot", null, go =>
			{
				// Made while _NetSceneRoot is still asleep, so they exist before any of its
				// components' Awake runs.
				new ZDOMan(1001);
				new ZRoutedRpc(true);
				Add<ZNet>(go, n => n.m_worldUID = WorldUid);
				Add<ObjectDB>(go, db => db.m_items = new List<GameObject> { mushroom, yellow, wood });
				Scene = Add<ZNetScene>(go, s => s.m_prefabs = all);
				Hud = Add<MessageHud>(go);
				Add<InventoryGui>(go);
			});
			Make("Camera", null, go => Add<Camera>(go)).transform.position = new Vector3(0, Physics.GroundHeight + 2, -4);
			Player = UnityEngine.Object.Instantiate(Scene.GetPrefab("Player"), new Vector3(0, Physics.GroundHeight, 0), Quaternion.identity).GetComponent<Player>();
			Player.GetComponent<ZNetView>().GetZDO().Set("playerID", 77L);
			Player.m_localPlayer = Player;
			// i below 40 alternates Mushroom (even) and yellow (odd), 20 each, and 40 and 41 are
			// branches; i = 5 stands at (1, 32, 2), about 2.2 m from the player and inside
			// Gather's 4 m.
			for (int i = 0; i < 42; i++)
				Pickables.Add(UnityEngine.Object.Instantiate(Scene.GetPrefab(i >= 40 ? "Pickable_Branch" : i % 2 == 0 ? "Pickable_Mushroom" : "Pickable_Mushroom_yellow"), new Vector3(i % 3 - 1, Physics.GroundHeight, 1 + i % 2), Quaternion.identity).GetComponent<Pickable>());
			GameObject tree = Tree("Beech1");
			// One every 30° on a 9 m ring: i = 3 turns forward by 90° about y, to (9, 32, 0).
			for (int i = 0; i < 12; i++)
				Trees.Add(UnityEngine.Object.Instantiate(tree, Quaternion.Euler(0, i * 30, 0) * Vector3.forward * 9 + Vector3.up * Physics.GroundHeight, Quaternion.identity).GetComponent<TreeBase>());
		}

		/// <summary>Runs frames of 50 ms for the given seconds.</summary>
		public void Run(float seconds)
		{
			// One 50 ms frame per pass: Run(.05f) is exactly one frame, Run(1) about 20, as float
			// sums decide the last pass.
			for (float t = 0; t < seconds; t += .05f)
			{
				Engine.Step(.05f);
				Shown.AddRange(GUI.Drawn.Where(text => !string.IsNullOrEmpty(text) && !Shown.Contains(text)));
				foreach (Brain brain in Engine.Objects.Select(g => g.GetComponent<Brain>()).Where(b => b && b.Valid))
				{
					ZDO zdo = brain.Data;
					// Logged only against a seed seen in an earlier frame and only when the new
					// one is nonzero: readings 0, 5, 5, 9 log at 5 and at 9, while a first
					// sighting only records.
					if (zdo.GetInt("br_seed") != 0 && seeds.TryGetValue(zdo, out int seed) && seed != zdo.GetInt("br_seed")) Skills.Add(brain.unit.m_name + ": " + zdo.GetInt("br_skill"));
					seeds[zdo] = zdo.GetInt("br_seed");
				}
			}
		}
		/// <summary>The player picks the next unpicked plant of the kind and takes what it drops.</summary>
		public void Pick(string kind = "Pickable_Mushroom") => Pick(Pickables.First(p => p && p.name.StartsWith(kind) && !p.GetComponent<ZNetView>().GetZDO().GetBool("picked")));
		void Pick(Pickable plant)
		{
			last = plant;
			plant.Interact(Player);
			Run(.05f);
			Gather();
		}
		/// <summary>The last picked plant grows back at once and is picked again.</summary>
		public void Repeat()
		{
			// Both the component's private m_picked and the ZDO's "picked" flag are cleared, the
			// latter being what Pick's filter reads.
			AccessTools.Field(typeof(Pickable), "m_picked").SetValue(last, false);
			last.GetComponent<ZNetView>().GetZDO().Set("picked", false);
			Pick(last);
		}
		/// <summary>The player takes every item lying within 4 m.</summary>
		public void Gather()
		{
			// Copied to an array so Pickup works on a fixed list; Flush then runs the queued
			// destroys at once instead of at the end of the next frame.
			foreach (ItemDrop drop in Engine.Objects.Select(g => g.GetComponent<ItemDrop>()).Where(d => d && d.gameObject.activeInHierarchy && Vector3.Distance(d.transform.position, Player.transform.position) < 4).ToArray())
				Player.Pickup(drop.gameObject);
			Engine.Flush();
		}
		public void Hit(Character target, float damage)
		{
			var hit = new HitData { m_point = target.transform.position, m_dir = Vector3.forward };
			hit.m_damage.m_blunt = damage;
			hit.SetAttacker(Player);
			target.Damage(hit);
		}
		/// <summary>Uses the first inventory item with the given name, as the game's use key does.</summary>
		public bool Use(string item)
		{
			// Matched by shared name; false when nothing of that name is held, otherwise UseItem's
			// answer.
			ItemDrop.ItemData data = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == item);
			return data != null && Player.UseItem(Player.GetInventory(), data, false);
		}
		public IEnumerable<Character> Creatures => Character.GetAllCharacters().Where(c => c && !(c is Player));
	}
}
