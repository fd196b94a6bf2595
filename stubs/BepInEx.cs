// Stand-in for BepInEx: the plug-in base class, its configuration file under BepInEx/config in the working folder, and
// its console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute {
		public string GUID { get; }
		public string Name { get; }
		/// <summary>
		/// Version is dropped in this stub, whereas BepInEx keeps it as a property of the
		/// attribute.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
	}

	public sealed class PluginInfo {
		public string Location { get; internal set; } = "";
	}

	public abstract class BaseUnityPlugin : MonoBehaviour {
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }
		public PluginInfo Info { get; }

		protected BaseUnityPlugin() {
			var metadata = GetType().GetCustomAttribute<BepInPlugin>();
			Info = new PluginInfo { Location = GetType().Assembly.Location };
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"), false);
		}
	}
}

namespace BepInEx.Configuration {
	public abstract class ConfigEntryBase {
		internal string Section = "", Key = "", Description = "";
		internal abstract string Text { get; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase {
		/// <summary>
		/// Setting Value in this stub does not write the file. In BepInEx, setting a value raises
		/// SettingChanged and, by default, saves the file at once.
		/// </summary>
		public T Value { get; set; }
		internal ConfigEntry(T value) => Value = value;
		internal override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
	}

	// Reads `Key = Value` lines under `[Section]` at start; every Bind writes the file again with all bound entries.
	public sealed class ConfigFile {
		private readonly string path;
		private readonly Dictionary<(string, string), string> read = new();
		private readonly List<ConfigEntryBase> bound = new();

		public ConfigFile(string configPath, bool saveOnInit) {
			path = configPath;
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(path)) {
				string line = raw.Trim();
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && equals > 0) read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>
		/// Binding the same section and key twice adds a second entry in this stub, whereas BepInEx
		/// hands back the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
			var entry = new ConfigEntry<T>(defaultValue) { Section = section, Key = key, Description = description };
			if (read.TryGetValue((section, key), out var text))
				try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
				catch (FormatException) { }
			bound.Add(entry);
			Save();
			return entry;
		}

		private void Save() {
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllLines(path, bound.GroupBy(e => e.Section).SelectMany(group =>
				new[] { $"[{group.Key}]", "" }.Concat(group.SelectMany(e => new[] { "## " + e.Description, $"{e.Key} = {e.Text}", "" }))));
		}
	}
}

namespace BepInEx.Logging {
	public sealed class ManualLogSource {
		public string SourceName { get; }
		public ManualLogSource(string sourceName) => SourceName = sourceName;
		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
	}
}
