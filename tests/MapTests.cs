using System.IO;
using MinimalMap.Example;
using UnityEngine;
using Xunit;

namespace MinimalMap.Tests
{
    // The engine and game stand-ins are process-wide, so these tests run one at a time in one class.
    public sealed class MapTests
    {
        private const string ConfigPath = "BepInEx/config/local.ror2.minimalmap.cfg";

        // Each scene starts in a folder of its own, so no config file carries over.
        private static string Play(string scene)
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            return Host.Play(scene);
        }

        [Fact]
        public void LoadUsesTheAtlasWritesDefaultsAndReadsEditsBackClamped()
        {
            Play("");
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("RangeMeters = 150", config);
            foreach (string kind in new[] { "Chest", "Shrine", "Portal", "Teleporter", "Player", "Choice", "Scrapper", "Printer" })
                Assert.Contains("Show" + kind + " = true", config);
            File.WriteAllText(ConfigPath, config.Replace("RangeMeters = 150", "RangeMeters = 9999"));
            var host = new Host(true, true);
            host.Run("draw");
            Assert.Contains("Дальность обзора: 600 м", host.Output.ToString());
            Assert.Equal("Minimal Map icons", host.Hud.GetComponentInChildren<MapView>(true).GetComponent<CanvasRenderer>().texture.name);
            host.End();
        }
    }
}
