using System;
using System.IO;
using ExampleHost;
using UnityEngine;
using Xunit;

// The plug-in's state is static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PersonalProgression.Tests
{
    /// <summary>Each test hosts a fresh world as the example does (--server), as Alice, and reads what it prints.</summary>
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _stdout = System.Console.Out;
        protected readonly StringWriter Out = new StringWriter();
        protected readonly string Dir = Directory.CreateTempSubdirectory("pp").FullName;
        protected readonly string World = "W" + Guid.NewGuid().ToString("N");

        protected HostTest()
        {
            System.Console.SetOut(Out);
            // Past the five seconds in which a report of the same death counts as a repeat.
            Time.time += 10f;
            Start(World);
        }

        protected static Player P => Player.m_localPlayer;
        protected string LedgerPath => Path.Combine(Dir, "BepInEx", "config", "PersonalProgression", World + ".keys.txt");

        protected void Start(string world) =>
            Program.Start(new[] { "--server", "--world", world, "--name", "Alice", "--dir", Dir, "--port", "0" });

        protected void Restart(string world)
        {
            Program.Stop();
            Start(world);
        }

        /// <summary>Types the lines, a frame after each, and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            int from = Out.GetStringBuilder().Length;
            foreach (var line in lines)
            {
                Program.Line(line);
                FrameLoop.Step(0.02f);
            }
            return Out.ToString().Substring(from);
        }

        public void Dispose()
        {
            Program.Stop();
            System.Console.SetOut(_stdout);
        }
    }
}
