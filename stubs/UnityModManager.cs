// Stand-in for Unity Mod Manager (UnityModManagerNet): mod entries read from each mod folder's Info.json,
// a mod's assembly loaded and its entry method called, its toggle, settings kept as XML in the mod
// folder, and [Draw] fields drawn through the GUILayout stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Newtonsoft.Json;
using UnityEngine;

namespace UnityModManagerNet
{
    public static class UnityModManager
    {
        public static readonly List<ModEntry> modEntries = new();

        /// <summary>
        /// Makes an entry for every folder (Id from its Info.json, else the folder's name), then loads
        /// each entry that names an assembly, so every mod is listed before any entry method runs.
        /// </summary>
        public static void LoadMods(IEnumerable<string> folders)
        {
            foreach (var folder in folders)
            {
                var file = System.IO.Path.Combine(folder, "Info.json");
                var info = File.Exists(file) ? JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(file)) : new ModInfo();
                info.Id ??= new DirectoryInfo(folder).Name;
                info.DisplayName ??= info.Id;
                modEntries.Add(new ModEntry { Info = info, Path = folder, Logger = new ModEntry.ModLogger(info.Id) });
            }
            foreach (var mod in modEntries.Where(m => m.Info.AssemblyName != null))
            {
                mod.Load();
            }
        }

        public class ModInfo
        {
            public string Id, DisplayName, AssemblyName, EntryMethod;
        }

        public class ModEntry
        {
            public ModInfo Info;
            public string Path;
            public ModLogger Logger;
            public Action<ModEntry> OnGUI, OnSaveGUI;
            public Func<ModEntry, bool, bool> OnToggle;
            public bool Loaded, Active;

            internal void Load()
            {
                var split = Info.EntryMethod.LastIndexOf('.');
                var type = Assembly.LoadFrom(System.IO.Path.Combine(Path, Info.AssemblyName)).GetType(Info.EntryMethod.Substring(0, split), true);
                var entry = type.GetMethod(Info.EntryMethod.Substring(split + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                Loaded = (bool)entry.Invoke(null, new object[] { this });
                Logger.Log(Loaded ? "Loaded." : "Not loaded.");
                if (Loaded) Toggle(true);
            }

            /// <summary>The manager's on/off switch: the mod's OnToggle decides whether it takes.</summary>
            public bool Toggle(bool value)
            {
                if (OnToggle == null || OnToggle(this, value)) Active = value;
                return Active;
            }

            public class ModLogger
            {
                private readonly string id;

                public ModLogger(string id) { this.id = id; }

                public void Log(string text) => Console.WriteLine($"[{id}] {text}");

                public void LogException(string key, Exception e) => Log($"{key} {e}");
            }
        }

        public class ModSettings
        {
            public virtual void Save(ModEntry modEntry) => Save(this, modEntry);

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings
            {
                using var writer = new StreamWriter(SettingsPath(modEntry));
                new XmlSerializer(data.GetType()).Serialize(writer, data);
            }

            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                if (!File.Exists(SettingsPath(modEntry))) return new T();
                using var reader = File.OpenRead(SettingsPath(modEntry));
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }

            private static string SettingsPath(ModEntry modEntry) => System.IO.Path.Combine(modEntry.Path, "Settings.xml");
        }
    }

    public interface IDrawable
    {
        void OnChange();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class DrawAttribute : Attribute
    {
        public string Label;

        public DrawAttribute(string label) { Label = label; }
    }

    public static class Extensions
    {
        /// <summary>Draws each [Draw] bool field as a toggle and stores a change.</summary>
        public static void Draw<T>(this T instance, UnityModManager.ModEntry mod) where T : class, IDrawable, new()
        {
            foreach (var field in typeof(T).GetFields().Where(f => f.FieldType == typeof(bool)))
            {
                var draw = field.GetCustomAttribute<DrawAttribute>();
                if (draw == null) continue;
                var value = (bool)field.GetValue(instance);
                if (GUILayout.Toggle(value, draw.Label) != value)
                {
                    field.SetValue(instance, !value);
                    instance.OnChange();
                }
            }
        }
    }
}
