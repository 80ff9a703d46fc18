/*
 * Runs a scripted session in a temporary folder: it starts a world, applies each command-line
 * keyword in order, then prints the player, creatures, live "BR_" objects, inventory, messages,
 * drawn texts, skills, standing trees, the harvest file and any behaviour errors.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;

// Arguments: [pick N] [branch] [repeat] [run SECONDS] [hit DAMAGE] [move X Z] [use ITEM] [headless]
// [Section.Key=value ...], carried out in order after the world starts.
string folder = Path.Combine(Path.GetTempPath(), "nature-example");
bool graphics = !args.Contains("headless");
// Only arguments containing '=' become settings; the switch below ignores them, and the ++i reads
// skip each keyword's own values.
World world = World.Start(folder, graphics, args.Where(a => a.Contains('=')).ToArray());
// One second of frames first lets the new behaviours run Start and Update before any command.
world.Run(1);
for (int i = 0; i < args.Length; i++)
	switch (args[i])
	{
		case "pick": for (int n = int.Parse(args[++i]); n > 0; n--) world.Pick(); break;
		case "branch": world.Pick("Pickable_Branch"); break;
		case "repeat": world.Repeat(); break;
		case "move": world.Player.transform.position = new Vector3(float.Parse(args[++i]), Physics.GroundHeight, float.Parse(args[++i])); break;
		case "run": world.Run(float.Parse(args[++i])); world.Gather(); break;
		// The creatures are copied first so the loop does not read the list while hits act on it;
		// a second of frames then runs and nearby drops are gathered.
		case "hit": float damage = float.Parse(args[++i]); foreach (Character c in world.Creatures.ToArray()) world.Hit(c, damage); world.Run(1); world.Gather(); break;
		// The ++i in the concatenation runs before args[i] is read, so Use gets the same item name
		// that is printed.
		case "use": Console.WriteLine("use " + args[++i] + ": " + world.Use(args[i])); world.Run(1); break;
	}
Console.WriteLine("Player: " + world.Player.GetHealth() + " hp" + (world.Player.IsDead() ? ", dead" : ""));
Console.WriteLine("Creatures: " + string.Join(", ", world.Creatures.Select(c => c.m_name + " " + c.GetHealth() + " hp at " + c.transform.position)));
Console.WriteLine("Objects: " + string.Join(", ", Engine.Objects.Where(g => g.activeInHierarchy && g.GetComponent<ZNetView>() && g.name.StartsWith("BR_")).Select(g => g.name)));
Console.WriteLine("Inventory: " + string.Join(", ", world.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack)));
Console.WriteLine("Messages: " + string.Join(" | ", world.Hud.m_shown.Select(m => m.Item2)));
Console.WriteLine("Shown: " + string.Join(" | ", world.Shown));
Console.WriteLine("Skills: " + string.Join(", ", world.Skills));
Console.WriteLine("Trees standing: " + world.Trees.Count(t => t.GetComponent<Collider>().enabled) + " of " + world.Trees.Count);
Console.WriteLine("Saved: " + (File.Exists(World.Saved) ? File.ReadAllText(World.Saved) : "none"));
foreach (Exception e in Engine.Errors) Console.WriteLine("Error: " + e.Message);
