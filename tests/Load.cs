/*
 * Tests of loading the plug-in. Loading must patch the listed host methods, write every setting
 * key to the config file and register the prefabs and the heart item. An edited setting must be
 * read on the next load, and a second scene Awake must add no duplicates. Shutdown must write
 * progress that an earlier save failed to write.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using EvreRia.Nature;
using Example;
using HarmonyLib;
using Xunit;

namespace NatureRevenge.Tests
{
	public class Load
	{
		/// <summary>
		/// The file is named after the plug-in's GUID.
		/// </summary>
		static string Config => Path.Combine(BepInEx.Paths.ConfigPath, "evreria.naturerevenge.cfg");

		[Fact]
		public void LoadBindsTheSettingsAppliesEveryPatchAndRegistersThePrefabs()
		{
			var world = Setup.Start();
			var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
			foreach (string method in new[] { "Character.OnDeath", "Character.SetHealth", "Humanoid.UseItem", "InventoryGui.OnRightClickItem", "MonsterAI.UpdateAI", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "Pickable.RPC_Pick", "Player.UseHotbarItem", "ZNet.Shutdown", "ZNetScene.Awake" })
				Assert.Contains(method, patched);
			foreach (string key in new[] { "ChancePercent", "MinMushrooms", "MaxMushrooms", "BossHP", "ExtraItems", "FastTest", "TrialTest", "OriginalBossMesh", "SummonKey" })
				Assert.Contains(key + " = ", File.ReadAllText(Config));
			foreach (string name in new[] { "BR_Sporeling", "BR_Mykorr", "BR_MyceliumWall", "BR_MiniMykorr", "BR_MykorrHeart" })
				Assert.NotNull(world.Scene.GetPrefab(name));
			Assert.NotNull(ObjectDB.instance.GetItemPrefab("BR_MykorrHeart"));
		}

		[Fact]
		public void AChangedSettingIsReadBackOnTheNextStart()
		{
			Setup.Start();
			// Editing the file and loading the plug-in a second time must give BossHP 1500.
			File.WriteAllText(Config, File.ReadAllText(Config).Replace("BossHP = 2800", "BossHP = 1500"));
			var again = Chainloader.LoadPlugin(typeof(Plugin), typeof(Plugin).Assembly.Location);
			try
			{
				Assert.Equal(1500, Plugin.Health.Value);
			}
			finally
			{
				// Back to one plug-in with its patches applied once, as the first start left it.
				UnityEngine.Object.DestroyImmediate(again);
				new Harmony("evreria.naturerevenge").UnpatchAll("evreria.naturerevenge");
				new Harmony("evreria.naturerevenge").PatchAll(typeof(Plugin).Assembly);
				// Setting Value also saves the file, so it holds 2800 again for later tests.
				Plugin.Health.Value = 2800;
			}
		}

		[Fact]
		public void ASecondSceneAwakeAddsNoDuplicate()
		{
			var world = Setup.Start();
			int prefabs = world.Scene.m_prefabs.Count, items = ObjectDB.instance.m_items.Count;
			// Running Awake again must leave both prefab lists the same length.
			AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(world.Scene, null);
			Assert.Equal(prefabs, world.Scene.m_prefabs.Count);
			Assert.Equal(items, ObjectDB.instance.m_items.Count);
		}

		[Fact]
		public void ShutdownSavesProgressThatAFailedWriteLeftPending()
		{
			var world = Setup.Start();
			// A folder at the save path makes the save after the pick fail. Once the folder is
			// removed, Shutdown must write the count "1|".
			Directory.CreateDirectory(World.Saved);
			world.Pick();
			Directory.Delete(World.Saved);
			ZNet.instance.Shutdown();
			Assert.StartsWith("1|", File.ReadAllText(World.Saved));
		}
	}
}
