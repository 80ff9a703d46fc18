/*
 * Starts a world in a temporary folder, resets the plug-in's settings to fixed values, replaces or
 * removes the saved cycle and runs the world briefly; spawned creatures are then found by
 * comparing the creature list before and after.
 */
using System.IO;
using System.Linq;
using EvreRia.Nature;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NatureRevenge.Tests
{
	/// <summary>Starts the example's world with the plug-in's default settings and no saved cycle.</summary>
	static class Setup
	{
		static readonly string Folder = Path.Combine(Path.GetTempPath(), "nature-tests");

		internal static World Start(bool graphics = false, string saved = null)
		{
			if (Plugin.Extra != null) Plugin.Extra.Value = "";
			World world = World.Start(Folder, graphics);
			Plugin.Fast.Value = false; Plugin.TrialTest.Value = false; Plugin.Chance.Value = 0; Plugin.MinHarvest.Value = 25; Plugin.MaxHarvest.Value = 35;
			if (saved == null) File.Delete(World.Saved); else File.WriteAllText(World.Saved, saved);
			world.Run(.2f);
			return world;
		}
		internal static Character Spawn(World world, bool boss, Vector3 p, string loot = "")
		{
			var before = world.Creatures.ToList();
			Plugin.Spawn(boss, p, loot);
			world.Run(.1f);
			// Only a creature absent from the snapshot with the requested boss flag counts; First
			// throws if none appeared.
			return world.Creatures.First(c => c.m_boss == boss && !before.Contains(c));
		}
		internal static ZDO Data(Component c) => c.GetComponent<ZNetView>().GetZDO();
	}
}
