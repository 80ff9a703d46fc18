/*
 * Tests of picking and the save file, whose fields are separated by "|". The tests read the first
 * field as the pick count and the fifth as the item name. They check that picks summon sporelings
 * and then the boss, that a repeated pick counts once, that a non-mushroom counts only once it is
 * listed in ExtraItems, and that an idle save is reset on start.
 */
using System;
using System.IO;
using System.Linq;
using EvreRia.Nature;
using Example;
using HarmonyLib;
using Xunit;

namespace NatureRevenge.Tests
{
	public class Harvest
	{
		static string[] Saved => File.ReadAllText(World.Saved).Split('|');

		[Fact]
		public void PicksRaiseTheWrathAndSummonTheBoss()
		{
			var world = Setup.Start(graphics: true);
			Plugin.Fast.Value = true;
			for (int i = 0; i < 5; i++) world.Pick();
			// Fast mode: after five picks the first two fields read "5" and "5". Six seconds later
			// the boss has the configured health and the count is back to "0".
			Assert.Equal(new[] { "5", "5" }, Saved.Take(2));
			Assert.Equal(5, world.Creatures.Count(c => c.m_name == "Sporeling"));
			Assert.Contains("THE MYCELIUM AWAKENS", world.Shown);
			world.Run(6);
			Character boss = world.Creatures.Single(c => c.m_boss);
			Assert.Equal(Plugin.Health.Value, boss.GetHealth());
			Assert.Equal("0", Saved[0]);
		}

		[Fact]
		public void ARepeatedPickOfTheSameObjectCountsOnce()
		{
			var world = Setup.Start();
			world.Pick();
			world.Repeat();
			Assert.Equal("1", Saved[0]);
		}

		[Fact]
		public void ANonMushroomPickCountsOnlyOnceListedInExtraItems()
		{
			var world = Setup.Start();
			world.Pick("Pickable_Branch");
			Assert.False(File.Exists(World.Saved));
			Plugin.Extra.Value = "wood";
			// The scene's Awake is run again by reflection after ExtraItems changes. The next
			// branch pick then counts, saved under the name "Wood".
			AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(world.Scene, null);
			world.Pick("Pickable_Branch");
			Assert.Equal(new[] { "1", "Wood" }, new[] { Saved[0], Saved[4] });
		}

		[Fact]
		public void ASavedCycleIsLoadedUnlessIdleFor300Seconds()
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// The third field is a Unix time in seconds. At 10 seconds old the count goes on from
			// 3 to 4; at 300 seconds old the file is reset on start, and the next pick gives a
			// second field between 25 and 35.
			var world = Setup.Start(saved: "3|10|" + (now - 10) + "|1001|MushroomYellow");
			world.Pick();
			Assert.Equal(new[] { "4", "10" }, Saved.Take(2));
			world = Setup.Start(saved: "3|10|" + (now - 300) + "|1001|MushroomYellow");
			Assert.Equal("0|0|0|0|", File.ReadAllText(World.Saved));
			world.Pick();
			Assert.Equal("1", Saved[0]);
			Assert.InRange(int.Parse(Saved[1]), 25, 35);
		}
	}
}
