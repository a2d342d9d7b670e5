using System;
using System.IO;
using BepInEx;
using BuildStats.Example;
using Xunit;

// The plug-in's state is static and it is loaded once for the whole run, so tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuildStats.Tests
{
    // A test plays the game through the example host, which loads the plug-in as BepInEx and
    // Unity do, the first time only. Each test opens a world of its own and leaves it.
    public abstract class Game : IDisposable
    {
        // What the plug-in logs goes to the console.
        internal static readonly StringWriter Log = new StringWriter();

        private readonly StringWriter _output = new StringWriter();
        private readonly Host _host;

        static Game()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "buildstats-tests-" + Guid.NewGuid());
            System.Console.SetOut(Log);
        }

        protected Game()
        {
            _host = new Host(_output);
            Play("item Wood $wood Material", "item Stone $stone Material", "item Sword $sword OneHandedWeapon",
                 "piece wall $wall Wood:2", "recipe Sword 1 Wood:3 Stone:1");
        }

        // Runs the commands and returns what they printed.
        protected string Play(params string[] commands)
        {
            _output.GetStringBuilder().Clear();
            foreach (string command in commands)
            {
                _host.Run(command);
            }
            return _output.ToString();
        }

        internal static int Count(string player, Category category, string token) => StatsSync.View.Get(player, category, token);

        internal static StatsStore Saved(string world) => StatsStore.Load(Path.Combine(Paths.ConfigPath, "BuildStats", world + ".tsv"));

        // Leaving the world logs the player out, and the next frame closes the window.
        public void Dispose() => Play("leave", "wait 0.1");
    }
}
