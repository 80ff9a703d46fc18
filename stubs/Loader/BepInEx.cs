// Stand-in for the plug-in loader (BepInEx): it puts a plug-in class on a game object, hands it
// its file location, a config file under Paths.ConfigPath and a log source, as the real loader
// does when the game starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
	}

	public class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
		/// <summary>Path of the plug-in's assembly file.</summary>
		public string Location { get; internal set; }
	}

	public static class Paths
	{
		/// <summary>Folder of the config files; the example and the tests point it elsewhere.</summary>
		public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public PluginInfo Info { get; }
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin()
		{
			var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
			Info = new PluginInfo { Metadata = metadata, Location = Chainloader.location ?? GetType().Assembly.Location };
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
			Logger = new ManualLogSource(metadata.Name);
			Chainloader.Logs[metadata.GUID] = Logger;
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		internal static string location;
		static GameObject manager;
		/// <summary>The log source of each loaded plug-in, by GUID.</summary>
		public static readonly Dictionary<string, ManualLogSource> Logs = new Dictionary<string, ManualLogSource>();

		/// <summary>Adds the plug-in class to the loader's object, which wakes it.</summary>
		public static BaseUnityPlugin LoadPlugin(Type type, string assemblyLocation)
		{
			if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
			location = assemblyLocation;
			try { return (BaseUnityPlugin)manager.AddComponent(type); }
			finally { location = null; }
		}
	}
}

namespace BepInEx.Logging
{
	/// <summary>
	/// This stub writes each line straight to the console and keeps it in Lines. BepInEx instead
	/// raises a log event that its registered listeners write out.
	/// </summary>
	public class ManualLogSource
	{
		public string SourceName { get; }
		/// <summary>Every line logged, in order.</summary>
		public readonly List<string> Lines = new List<string>();
		public ManualLogSource(string sourceName) => SourceName = sourceName;
		void Log(string level, object data)
		{
			string line = "[" + level + ":" + SourceName + "] " + data;
			Lines.Add(line);
			Console.WriteLine(line);
		}
		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);
	}
}

namespace BepInEx.Configuration
{
	public abstract class ConfigEntryBase
	{
		public ConfigFile ConfigFile { get; internal set; }
		public string Section { get; internal set; }
		public string Key { get; internal set; }
		public string Description { get; internal set; }
		internal abstract string Text { get; set; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T value;
		public T DefaultValue { get; internal set; }
		/// <summary>
		/// Setting Value saves the whole file at once. BepInEx also raises SettingChanged events,
		/// which this stub does not have.
		/// </summary>
		public T Value { get => value; set { this.value = value; ConfigFile.Save(); } }
		internal override string Text
		{
			get => Convert.ToString(value, CultureInfo.InvariantCulture);
			set
			{
				try { this.value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value.Trim(), true) : (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture); }
				catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { this.value = DefaultValue; }
			}
		}
	}

	/// <summary>An ini-style file: [Section] headers, "Key = value" lines and "##" comments.</summary>
	public class ConfigFile
	{
		readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
		readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
		public string ConfigFilePath { get; }

		public ConfigFile(string configPath, bool saveOnInit)
		{
			ConfigFilePath = configPath;
			if (File.Exists(configPath))
			{
				string section = "";
				foreach (string raw in File.ReadAllLines(configPath))
				{
					string line = raw.Trim();
					if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
					else if (!line.StartsWith("#") && line.Contains('=')) stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
				}
			}
			if (saveOnInit) Save();
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			// Here a key already bound under another type gets a second entry, unlike BepInEx,
			// which rejects a binding of the same key with a different type.
			var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
			if (existing != null) return existing;
			var entry = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
			entry.Text = stored.TryGetValue((section, key), out string text) ? text : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
			entries.Add(entry);
			Save();
			return entry;
		}

		public void Save()
		{
			var lines = new List<string>();
			foreach (var group in entries.GroupBy(e => e.Section))
			{
				lines.Add("[" + group.Key + "]");
				foreach (ConfigEntryBase e in group) { lines.Add("## " + e.Description); lines.Add(e.Key + " = " + e.Text); lines.Add(""); }
			}
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
			File.WriteAllText(ConfigFilePath, string.Join(Environment.NewLine, lines));
		}
	}
}
