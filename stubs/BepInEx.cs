// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Configuration), which
// cannot be had here: the plugin attribute and base class, a console log, and settings kept in
// BepInEx/config/<GUID>.cfg under the working directory, in the loader's plain format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
		}

		public string GUID { get; }
		public string Name { get; }
	}

	public class PluginInfo
	{
		public string Location { get; set; }
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(plugin.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
			Info = new PluginInfo { Location = GetType().Assembly.Location };
		}

		protected ManualLogSource Logger { get; }
		protected ConfigFile Config { get; }
		public PluginInfo Info { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string sourceName;

		public ManualLogSource(string sourceName)
		{
			this.sourceName = sourceName;
		}

		public void LogInfo(object data)
		{
			Console.WriteLine($"[Info   :{sourceName}] {data}");
		}
	}
}

namespace BepInEx.Configuration
{
	public class ConfigEntry<T>
	{
		public T Value { get; set; }
	}

	public class ConfigFile
	{
		private readonly string path;
		private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
		private readonly List<(string section, string key, string description, Func<object> value)> bound = new List<(string, string, string, Func<object>)>();

		// Reads the values that the file already holds: `Key = value` lines under a [Section].
		public ConfigFile(string path)
		{
			this.path = path;
			string section = "";
			foreach(string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
			{
				string text = line.Trim();
				int equals = text.IndexOf('=');
				if(text.StartsWith("[") && text.EndsWith("]"))
				{
					section = text.Substring(1, text.Length - 2);
				}
				else if(!text.StartsWith("#") && equals > 0)
				{
					saved[section + "." + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
				}
			}
		}

		// The value comes from the file when it is there, else the default; the file is then written
		// with every bound entry so that a user can edit it.
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
			if(saved.TryGetValue(section + "." + key, out string text))
			{
				entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
			}
			bound.Add((section, key, description, () => entry.Value));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllLines(path, bound.GroupBy(b => b.section).SelectMany(g => new[] { "[" + g.Key + "]", "" }
				.Concat(g.SelectMany(b => new[] { "## " + b.description, b.key + " = " + Convert.ToString(b.value(), CultureInfo.InvariantCulture), "" }))));
			return entry;
		}
	}
}
