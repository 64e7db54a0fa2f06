/*
 * The base of the tests: each test gets the example host in a folder of its own (the loader's config
 * under it), the stand-in world loaded and the plug-in loaded as the loader does. Run feeds host
 * events and returns what the host printed for them. The tests run one at a time: the engine, the
 * world and the plug-in's settings are process-wide.
 */
using System;
using System.IO;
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
            Directory.CreateDirectory(Root);
            Host = new Host(Out, Root);
        }

        /// <summary>Runs the host events and returns what the host printed for them.</summary>
        protected string Run(params string[] lines)
        {
            int from = Out.GetStringBuilder().Length;
            foreach (string line in lines) Host.Exec(line);
            return Out.ToString().Substring(from);
        }

        protected string ConfigText => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", TomeOfArmsMod.ModGuid + ".cfg"));

        protected string RecordFile(string name) => Path.Combine(Root, "BepInEx", "config", "TomeOfArms", name);

        public void Dispose()
        {
            Host.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
