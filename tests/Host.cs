using System;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test starts in the example's world, reset; the plugin's .cfg file lives in a folder of the test run's own.
    public abstract class InWorld : IDisposable
    {
        protected InWorld()
        {
            if (ZNetScene.instance == null) BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory("altario").FullName;
            World.Start();
            World.Reset();
        }

        public void Dispose() { World.Reset(); }

        protected static void Level(Player p, int level) { DraravoProfessions.Api.SetLevel(p, World.Sailing, level); }
    }
}
