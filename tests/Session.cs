/*
 * Test fixture that runs the plug-in through the example host against a config folder while
 * capturing everything written to the console. The constructor redirects Console.Out, starts the
 * host and optionally loads a world; Dispose quits the host and restores the original writer.
 */
using System;
using System.IO;
using Example;
using SimpleRoadMap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The plug-in loaded by the example's host in a fresh config folder, with the console captured.</summary>
    sealed class Session : IDisposable
    {
        public const string Dirt = "914F1FFF", Paved = "FFD633FF";
        public readonly string Folder;
        public readonly Host Host;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public Session(long world = 5, string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("roads").FullName;
            // Redirected before the host is built so its startup output is captured too.
            Console.SetOut(output);
            Host = new Host(Folder);
            // Passing 0 skips the World call.
            if (world != 0) Host.World(world);
        }

        public string Output => output.ToString();
        public RoadData Data => Plugin.Instance.Data;
        public string File(string name) => Path.Combine(Folder, "SimpleRoadMap", name);
        /// <summary>
        /// A colour with no quads counts as 0.
        /// </summary>
        public int Quads(bool large, string colour) => Host.Quads(large).TryGetValue(colour, out int n) ? n : 0;

        public void Write(string name, RoadData data)
        {
            // WriteAllText does not create directories, so the folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(File(name)));
            System.IO.File.WriteAllText(File(name), Newtonsoft.Json.JsonConvert.SerializeObject(data));
        }

        public static RoadData Roads(long world, int kind, params float[] xz)
        {
            // xz holds x,z pairs; the id uses kind and the first point, so kind 1 starting at
            // (3,4) gives l1-3-4.
            RoadLine line = new RoadLine { id = "l" + kind + "-" + xz[0] + "-" + xz[1], kind = kind };
            for (int i = 0; i < xz.Length; i += 2) line.points.Add(new RoadPoint(xz[i], xz[i + 1]));
            return new RoadData { world = world, lines = { line } };
        }

        public void Dispose()
        {
            Host.Quit();
            Console.SetOut(console);
        }
    }
}
