/*
 * Tests of the Heart of Mykorr item, which the player is given at start. A use places an active
 * Mini Mykorr and a later use sends it away, each with a message. A use within two seconds of the
 * last one is ignored. The hotbar, a right click in the inventory and the J key each use it as
 * well.
 */
using System.Linq;
using EvreRia.Nature;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NatureRevenge.Tests
{
	public class Heart
	{
		const string Name = "Heart of Mykorr";

		static World Start(bool graphics = false)
		{
			var world = Setup.Start(graphics);
			// The heart is the only item in the inventory, which the hotbar and right-click test
			// relies on.
			world.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BR_MykorrHeart").GetComponent<ItemDrop>().m_itemData);
			return world;
		}
		/// <summary>
		/// True while an active clone of the Mini Mykorr prefab exists.
		/// </summary>
		static bool Placed => Engine.Objects.Any(g => g.name == "BR_MiniMykorr(Clone)" && g.activeInHierarchy);

		[Fact]
		public void TheHeartPlacesAndDismissesMiniMykorr()
		{
			var world = Start();
			Assert.False(world.Use(Name));
			Assert.True(Placed);
			// Waiting 2.5 seconds clears the two-second window, so the next use counts.
			world.Run(2.5f);
			world.Use(Name);
			world.Run(.2f);
			Assert.False(Placed);
			Assert.Equal(new[] { "Mini Mykorr: I demand a throne!", "Mini Mykorr: Fine. Back into the dirt!" }, world.Hud.m_shown.Select(m => m.Item2));
		}

		[Fact]
		public void AUseWithinTwoSecondsOfTheLastIsIgnored()
		{
			var world = Start();
			world.Use(Name);
			world.Run(1);
			world.Use(Name);
			Assert.True(Placed);
			Assert.Single(world.Hud.m_shown);
		}

		[Fact]
		public void TheHotbarTheInventoryAndTheSummonKeyUseTheHeartToo()
		{
			var world = Start(graphics: true);
			AccessTools.Method(typeof(Player), "UseHotbarItem").Invoke(world.Player, new object[] { 1 });
			Assert.True(Placed);
			world.Run(2.5f);
			ItemDrop.ItemData heart = world.Player.GetInventory().GetAllItems().Single();
			// The grid argument is null; the handler shown uses only the item.
			AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(InventoryGui.instance, new object[] { null, heart, new Vector2i(0, 0) });
			world.Run(.2f);
			Assert.False(Placed);
			world.Run(2.5f);
			Input.Pressed.Add(KeyCode.J);
			world.Run(.1f);
			Assert.True(Placed);
		}

		[Fact]
		public void MiniMykorrSpeaksItsLinesWithCaptions()
		{
			var world = Start(graphics: true);
			world.Use(Name);
			world.Run(9);
			// After nine seconds at least one shown message must be among HomeMykorr.Lines.
			Assert.Contains(world.Shown, HomeMykorr.Lines.Contains);
		}
	}
}
