using System.IO;
using System.Linq;
using EvreRia.Nature;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NatureRevenge.Tests
{
	public class Jobs
	{
		static readonly string Folder = Path.Combine(Path.GetTempPath(), "nature-tests");

		static World Start(bool graphics = false)
		{
			World world = World.Start(Folder, graphics);
			Plugin.Fast.Value = false; Plugin.Chance.Value = 0; Plugin.MinHarvest.Value = 25; Plugin.MaxHarvest.Value = 35;
			File.Delete(Path.Combine(BepInEx.Paths.ConfigPath, "BR-HarvestWrath-424242.txt"));
			world.Run(.2f);
			return world;
		}

		[Fact]
		public void LoadAppliesEveryPatchAndRegistersThePrefabs()
		{
			World world = Start();
			var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
			foreach (string method in new[] { "Character.OnDeath", "Character.SetHealth", "Humanoid.UseItem", "InventoryGui.OnRightClickItem", "MonsterAI.UpdateAI", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "Pickable.RPC_Pick", "Player.UseHotbarItem", "ZNet.Shutdown", "ZNetScene.Awake" })
				Assert.Contains(method, patched);
			Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "evreria.naturerevenge.cfg")));
			foreach (string name in new[] { "BR_Sporeling", "BR_Mykorr", "BR_MiniMykorr", "BR_MykorrHeart" })
				Assert.NotNull(world.Scene.GetPrefab(name));
			Assert.NotNull(ObjectDB.instance.GetItemPrefab("BR_MykorrHeart"));
		}

		[Fact]
		public void PicksRaiseTheWrathAndSummonTheBoss()
		{
			World world = Start();
			Plugin.Fast.Value = true;
			for (int i = 0; i < 5; i++) world.Pick();
			string[] saved = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "BR-HarvestWrath-424242.txt")).Split('|');
			Assert.Equal(new[] { "5", "5" }, saved.Take(2));
			Assert.Equal(5, world.Creatures.Count(c => c.m_name == "Sporeling"));
			world.Run(6);
			Character boss = world.Creatures.Single(c => c.m_boss);
			Assert.Equal(Plugin.Health.Value, boss.GetHealth());
		}

		[Fact]
		public void ARepeatedPickOfTheSameObjectCountsOnce()
		{
			World world = Start();
			world.Pick();
			Pickable first = world.Pickables[0];
			AccessTools.Method(typeof(Pickable), "RPC_Pick").Invoke(first, new object[] { ZDOMan.GetSessionID(), 0 });
			AccessTools.Field(typeof(Pickable), "m_picked").SetValue(first, false);
			AccessTools.Method(typeof(Pickable), "RPC_Pick").Invoke(first, new object[] { ZDOMan.GetSessionID(), 0 });
			Assert.Equal("1", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "BR-HarvestWrath-424242.txt")).Split('|')[0]);
		}

		[Fact]
		public void TheHeartPlacesAndDismissesMiniMykorr()
		{
			World world = Start();
			world.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BR_MykorrHeart").GetComponent<ItemDrop>().m_itemData);
			Assert.True(!world.Use("Heart of Mykorr"));
			Assert.Contains(Engine.Objects, g => g.name == "BR_MiniMykorr(Clone)" && g.activeInHierarchy);
			world.Run(2.5f);
			world.Use("Heart of Mykorr");
			world.Run(.2f);
			Assert.DoesNotContain(Engine.Objects, g => g.name == "BR_MiniMykorr(Clone)");
			Assert.Equal(new[] { "Mini Mykorr: I demand a throne!", "Mini Mykorr: Fine. Back into the dirt!" }, world.Hud.m_shown.Select(m => m.Item2).TakeLast(2));
		}
	
		[Fact]
		public void WithGraphicsTheRigsAreBuiltFromThePlaceholderAssets()
		{
			World world = Start(graphics: true);
			Plugin.Fast.Value = true;
			for (int i = 0; i < 5; i++) world.Pick();
			world.Run(6);
			Assert.All(world.Creatures, c => Assert.NotEmpty(c.GetComponentsInChildren<SkinnedMeshRenderer>()));
			Assert.DoesNotContain(BepInEx.Bootstrap.Chainloader.Logs["evreria.naturerevenge"].Lines, l => l.StartsWith("[Error"));
		}
	}
}
