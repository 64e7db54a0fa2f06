/*
 * The base of the tests: each test gets the example host in a folder of its own (the loader's config
 * under it), the stand-in world loaded and the plug-in loaded as the loader does. Run feeds host
 * events and returns what the host printed for them. The tests run one at a time: the engine, the
 * world and the plug-in's settings are process-wide, so each test first puts the plug-in's in-memory
 * records and per-session caches back the way a new process has them (NewProcess).
 */
using System;
using System.IO;
using System.Reflection;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TomeOfArms.Tests
{
    public abstract class HostTest : IDisposable
    {
        protected readonly StringWriter Out = new StringWriter();
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "tome-test-" + Guid.NewGuid().ToString("N"));
        protected Host Host;

        protected HostTest()
        {
            NewProcess();
            Directory.CreateDirectory(Root);
            Host = new Host(Out, Root);
        }

        /// <summary>The records, the report's complaint and the session caches as a new process has them.</summary>
        protected static void NewProcess()
        {
            foreach (Type type in new[] { typeof(DamageLog), typeof(SwingTimes), typeof(UsedWeapons), typeof(Report) })
                foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral) continue;
                    if (f.IsInitOnly) (f.GetValue(null) as System.Collections.IDictionary)?.Clear();
                    else f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
            // The three that start at something other than nothing.
            foreach ((string name, float value) in new[] { ("_lastEnemyTime", -1000f), ("_lastStart", -1000f), ("_hitRoll", 1f) })
                typeof(DamageLog).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
            Bestiary.Reset();
            WeaponCatalog.Reset();
            Wardrobe.Reset();
            SkillOverride.ClearAll();
            LevelOverride.ClearAll();
        }

        /// <summary>Runs the host events and returns what the host printed for them.</summary>
        protected string Run(params string[] lines)
        {
            int from = Out.GetStringBuilder().Length;
            foreach (string line in lines) Host.Exec(line);
            return Out.ToString().Substring(from);
        }

        /// <summary>The game quits (the plug-in is destroyed) and starts again, as a new process, on the same folder.</summary>
        protected void Restart()
        {
            Host.Dispose();
            NewProcess();
            Host = new Host(Out, Root);
        }

        /// <summary>The text of the first active object at path.</summary>
        protected static string Text(string path) => Host.Find(path).GetComponent<TMPro.TMP_Text>().text;

        protected string ConfigText => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", TomeOfArmsMod.ModGuid + ".cfg"));

        protected string RecordFile(string name) => Path.Combine(Root, "BepInEx", "config", "TomeOfArms", name);

        public void Dispose()
        {
            Host.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
