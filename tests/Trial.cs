/*
 * Drives the boss trial through the world: killing the fleeing creatures passes it and lets the
 * boss die with its drops, leaving the ring loses it, and a sporeling drops mushrooms.
 */
using System.Linq;
using EvreRia.Nature;
using UnityEngine;
using Xunit;

namespace NatureRevenge.Tests
{
	public class Trial
	{
		[Fact]
		public void AWonTrialLetsTheBossDieAndDropItsHeartAndMushrooms()
		{
			var world = Setup.Start(graphics: true);
			Character boss = Setup.Spawn(world, true, new Vector3(0, 32, 6), "MushroomYellow");
			world.Hit(boss, 5000);
			// A 5000 hit leaves the boss at 280 health instead of killing it.
			Assert.Equal(280, boss.GetHealth());
			world.Run(.5f);
			// Creatures with a nonzero br_flee value are the ten runners.
			Character[] runners = world.Creatures.Where(c => Setup.Data(c).GetLong("br_flee") != 0).ToArray();
			Assert.Equal(10, runners.Length);
			world.Hit(boss, 100);
			// While runners live, further hits do not lower the boss below 280.
			Assert.Equal(280, boss.GetHealth());
			foreach (Character runner in runners) world.Hit(runner, 100);
			world.Run(3);
			Assert.True(Setup.Data(boss).GetBool("br_pass"));
			world.Hit(boss, 5000);
			world.Run(1);
			world.Gather();
			Assert.False(boss);
			var items = world.Player.GetInventory().GetAllItems();
			Assert.Contains(items, i => i.m_shared.m_name == "Heart of Mykorr");
			// The yellow mushroom count across all stacks must fall between 12 and 18.
			Assert.InRange(items.Where(i => i.m_shared.m_name == "MushroomYellow").Sum(i => i.m_stack), 12, 18);
			Assert.Contains(Engine.Objects, g => g.name == "Wither");
		}

		[Fact]
		public void ATrialIsLostWhenNoPlayerStaysInTheRing()
		{
			var world = Setup.Start();
			Plugin.TrialTest.Value = true;
			Character boss = Setup.Spawn(world, true, new Vector3(0, 32, 6));
			world.Run(.5f);
			Assert.Equal(280, boss.GetHealth());
			Assert.NotEqual(0, Setup.Data(boss).GetLong("br_trial"));
			world.Player.transform.position = new Vector3(40, 32, 0);
			world.Run(5);
			Assert.Equal(0, Setup.Data(boss).GetLong("br_trial"));
			Assert.False(Setup.Data(boss).GetBool("br_pass"));
			// A lost trial leaves the boss at 840 health, three times the 280 it held.
			Assert.Equal(840, boss.GetHealth(), .01f);
		}

		[Fact]
		public void ASporelingDropsItsMushroomOnDeath()
		{
			var world = Setup.Start();
			Character sporeling = Setup.Spawn(world, false, new Vector3(0, 32, 1), "Mushroom");
			world.Hit(sporeling, 100);
			world.Run(.2f);
			Assert.InRange(Engine.Objects.Count(g => g.name == "Mushroom(Clone)" && g.activeInHierarchy), 2, 5);
		}
	}
}
