// Подмена MelonLoader: загрузка мода, логгер, настройки из UserData/MelonPreferences.cfg, корутины и кадры
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) => (SystemType, Name, Version, Author) = (type, name, version, author);
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonGameAttribute : Attribute { }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; } = null!;
        public Harmony HarmonyInstance { get; internal set; } = null!;
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string name;
            public Instance(string name) => this.name = name.Replace(' ', '_');
            public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{name}] [WARNING] {txt}");
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; } = default!;
    }

    public class MelonPreferences_Category
    {
        internal string Identifier = "";

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null, string? description = null)
        {
            // Reads the cfg again for each entry and never writes defaults back, while MelonLoader
            // keeps its entries and saves them to this file.
            var v = MelonPreferences.Read(Identifier, identifier);
            return new() { Value = v == null ? default_value : (T)Convert.ChangeType(v, typeof(T)) };
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new() { Identifier = identifier };

        // [Категория], затем строки "Ключ = значение"
        internal static string? Read(string category, string key)
        {
            var path = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (!File.Exists(path)) return null;
            string? section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var l = raw.Trim();
                // Only [Section] headers and key = value lines are understood, with quotes
                // stripped; MelonLoader reads this file as TOML.
                if (l.StartsWith('[')) section = l.Trim('[', ']');
                else if (section == category && l.Split('=', 2) is [var k, var v] && k.Trim() == key) return v.Trim().Trim('"');
            }
            return null;
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new();

        // первый шаг сразу, дальше по кадрам
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) Running.Add(routine);
            return routine;
        }

        internal static void Step()
        {
            foreach (var r in Running.ToArray())
                if ((r.Current is not WaitForSeconds w || Time.unscaledTime >= w.Until) && !r.MoveNext()) Running.Remove(r);
        }
    }

    // то, что делают MelonLoader и игра: грузят мод и гоняют кадры
    public static class Core
    {
        public static MelonMod Load(string dll)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(dll));
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()!;
            Console.WriteLine($"{info.Name} v{info.Version} by {info.Author}");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(info.SystemType.FullName);
            mod.HarmonyInstance.PatchAll(asm);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void Frame(MelonMod mod, float dt)
        {
            Time.unscaledTime += dt;
            mod.OnUpdate();
            MelonCoroutines.Step();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
