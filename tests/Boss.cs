/*
 * Tests of the boss and the sporeling in a world from Setup.Start. A boss fight is expected to
 * hurt a nearby player, turn off tree colliders and raise mycelium walls, and destroying the boss
 * turns the colliders back on. With graphics, spawned creatures get skinned meshes and no error is
 * logged. Arts.Choose is checked against fixed inputs, and Brain.Ground against floor heights.
 */
using System.Linq;
using EvreRia.Nature;
using UnityEngine;
using Xunit;

namespace NatureRevenge.Tests
{
	public class Boss
	{
		[Fact]
		public void TheBossFightsANearbyPlayerCuttingTreesAndRaisingWalls()
		{
			var world = Setup.Start();
			// The second argument true spawns the boss and false a sporeling, as the other tests
			// use it.
			Character boss = Setup.Spawn(world, true, new Vector3(0, 32, 14));
			world.Player.SetHealth(10000);
			world.Run(15);
			// The boss stands at z 14, so this puts the player 26 units away for the last ten
			// seconds.
			world.Player.transform.position = new Vector3(0, 32, -12);
			world.Run(10);
			// Skill entries start with the creature's name, as in "Sporeling: 7" below.
			Assert.Contains(world.Skills, s => s.StartsWith(boss.m_name));
			Assert.True(world.Player.GetHealth() < 10000);
			Assert.Contains(world.Trees, t => !t.GetComponent<Collider>().enabled);
			Assert.Contains(Engine.Objects, g => g.name == "BR_MyceliumWall(Clone)");
			// The trees must have their colliders back a tenth of a second after the boss is gone.
			world.Scene.Destroy(boss.gameObject);
			world.Run(.1f);
			Assert.All(world.Trees, t => Assert.True(t.GetComponent<Collider>().enabled));
		}

		[Fact]
		public void WithGraphicsTheRigsAreBuiltFromThePlaceholderAssets()
		{
			var world = Setup.Start(graphics: true);
			var log = BepInEx.Bootstrap.Chainloader.Logs["evreria.naturerevenge"].Lines;
			// Only log lines added after this count are checked for errors, so anything logged
			// during start-up is ignored.
			int before = log.Count;
			Setup.Spawn(world, true, new Vector3(0, 32, 14));
			Setup.Spawn(world, false, new Vector3(0, 32, 6));
			world.Run(2);
			Assert.All(world.Creatures, c => Assert.NotEmpty(c.GetComponentsInChildren<SkinnedMeshRenderer>()));
			Assert.DoesNotContain(log.Skip(before), l => l.StartsWith("[Error"));
		}

		[Fact]
		public void ASporelingChasesAndBitesThePlayer()
		{
			var world = Setup.Start();
			Setup.Spawn(world, false, new Vector3(0, 32, 6));
			world.Run(5);
			Assert.Contains("Sporeling: 7", world.Skills);
			Assert.True(world.Player.GetHealth() < 100);
		}

		[Fact]
		public void SkillsAreChosenByHealthDistanceAndThePreviousSkill()
		{
			var world = Setup.Start();
			Brain brain = Setup.Spawn(world, true, new Vector3(0, 32, 30)).GetComponent<Brain>();
			// With br_wall_next at long.MaxValue, the argument pairs give 2, 1, 10, and then 4 or
			// 5.
			brain.Data.Set("br_wall_next", long.MaxValue);
			Assert.Equal(2, Arts.Choose(brain, 2, 1));
			Assert.Equal(1, Arts.Choose(brain, 2, 2));
			Assert.Equal(10, Arts.Choose(brain, 15, 4));
			Assert.Contains(Arts.Choose(brain, 15, 10), new[] { 4, 5 });
			brain.Data.Set("br_wall_next", 0L);
			Assert.Equal(9, Arts.Choose(brain, 5, 1));
			// A repeat of the same call must not give 9 again, so the previous skill takes part in
			// the choice.
			Assert.NotEqual(9, Arts.Choose(brain, 5, 1));
			// At health 600 the same call gives 6, then 3, then 2.
			brain.unit.SetHealth(600);
			Assert.Equal(6, Arts.Choose(brain, 2, 1));
			Assert.Equal(3, Arts.Choose(brain, 2, 1));
			Assert.Equal(2, Arts.Choose(brain, 2, 1));
		}

		[Fact]
		public void GroundAndSummonSpotsNeedAFloorWithinReachAndAbove30()
		{
			var world = Setup.Start();
			Vector3 p = new Vector3(0, 35, 0);
			// From y 35 with reach 7, the point drops to the floor at 32.08; from y 45 no floor is
			// in reach.
			Assert.True(Brain.Ground(ref p, 7));
			Assert.Equal(32.08f, p.y, 3);
			p = new Vector3(0, 45, 0);
			Assert.False(Brain.Ground(ref p, 7));
			// With the ground at height 20, five fast picks and ten seconds must bring no boss.
			Plugin.Fast.Value = true;
			Physics.GroundHeight = 20;
			world.Player.transform.position = new Vector3(0, 20, 0);
			for (int i = 0; i < 5; i++) world.Pick();
			world.Run(10);
			Assert.DoesNotContain(world.Creatures, c => c.m_boss);
		}
	}
}
