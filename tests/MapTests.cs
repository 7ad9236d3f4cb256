/*
 * Drives the map plugin through scripted scenes and checks its text and mesh output. Each scene
 * runs in a fresh temporary working directory, so a config file never carries over. Play feeds a
 * newline-separated script and returns everything printed. Start returns a live Host, so a test
 * can build or destroy objects between commands and read the output after End. Most expected
 * coordinates follow one scale: 43 panel units stand for the 150 m default range, so 50 m gives
 * 14.3.
 */
using System.IO;
using MinimalMap.Example;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MinimalMap.Tests
{
    // The engine and game stand-ins are process-wide, so these tests run one at a time in one class.
    public sealed class MapTests
    {
        private const string ConfigPath = "BepInEx/config/local.ror2.minimalmap.cfg";
        /// <summary>
        /// The default placement: the slot is 8 taller than the 104-high panel. Many assertions pin
        /// icon lines directly after this frame line.
        /// </summary>
        private const string Frame = "map: RightInfoBar, slot 112.0, panel 240.0x104.0\n";

        // Each scene starts in a folder of its own, so no config file carries over.
        private static Host Start()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            return new Host(true, true);
        }

        private static string Play(string scene)
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            // The directory changes before the Host is built, so its config is written into the
            // new folder.
            return Host.Play(scene);
        }

        [Fact]
        public void LoadUsesTheAtlasWritesDefaultsAndReadsEditsBackClamped()
        {
            // An empty script still loads the plugin, which writes the default config for the next
            // step to read.
            Play("");
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("RangeMeters = 150", config);
            foreach (string kind in new[] { "Chest", "Shrine", "Portal", "Teleporter", "Player", "Choice", "Scrapper", "Printer" })
                Assert.Contains("Show" + kind + " = true", config);
            File.WriteAllText(ConfigPath, config.Replace("RangeMeters = 150", "RangeMeters = 9999"));
            var host = new Host(true, true);
            host.Run("draw");
            Texture atlas = host.Hud.GetComponentInChildren<MapView>(true).GetComponent<CanvasRenderer>().texture;
            host.End();
            Assert.Contains("Дальность обзора: 600 м", host.Output.ToString());
            Assert.Equal("Minimal Map icons", atlas.name);
        }

        [Fact]
        public void MenuListsEveryOptionAndASetOneReachesConfigAndMap()
        {
            // A setting of 150% scales the 240x104 panel to 360x156, and the slot grows to 164,
            // again 8 above the panel height.
            string output = Play("draw\noption Размер карты 150\ndraw");
            Assert.StartsWith("options: Мини-карта", output);
            Assert.Contains("\n  [Карта] Дальность обзора: 150 м\n", output);
            Assert.Contains("\n  [Обзор по Tab] Дальность при Tab: 150%\n", output);
            Assert.Contains("\n  [Видимость значков] 3D-принтеры: on\n", output);
            // Splitting on the option prefix yields one leading piece plus one per option, so 15
            // pieces means 14 listed options.
            Assert.Equal(15, output.Split("\n  [").Length);
            Assert.Contains("PanelSizePercent = 150", File.ReadAllText(ConfigPath));
            Assert.Contains("slot 164.0, panel 360.0x156.0", output);
        }

        [Fact]
        public void MenuIsRegisteredOnlyWithRiskOfOptions()
        {
            Assert.StartsWith("options: none\n", Play("nooptions"));
        }

        [Fact]
        public void MapHangsInTheRightBarOrUnderTheDifficultyBarAndGoesWithThePlugin()
        {
            // "no map objects left" at the end shows that ending the plugin removes the map it
            // created.
            Assert.EndsWith("on\n" + Frame + "  player 0.0 0.0 13.4\nno map objects left\n", Play("draw"));
            Assert.Contains("map: DifficultyBar, slot 112.0, panel 240.0x104.0\n", Play("nobar\ndraw"));
        }

        [Fact]
        public void SlotHidesWithoutABodyAndIsRemovedWithItsHud()
        {
            // With the body off, the map reports hidden, and it reappears at the same frame once
            // the body returns.
            Assert.Contains("13.4\nmap: hidden\n" + Frame, Play("draw\nbody off\ndraw\nbody on\ndraw"));
            Host host = Start();
            host.Run("draw");
            Object.Destroy(host.Hud);
            host.Run("draw");
            host.End();
            Assert.EndsWith("map: hidden\nno map objects left\n", host.Output.ToString());
        }

        [Fact]
        public void ScanShowsEachKindOfLandmark()
        {
            string map = Play("chest 0 50\nshrine 50 0\noptionchest -50 0\nmultishop 0 -50\nprinter 30 30\nscrapper -30 -30\ntimedchest 30 -30\nportal 100 0\nteleporter -100 0\ndraw");
            // Both the option chest and the multishop draw as choice. The timed chest draws as a
            // chest. The printer at (30, 30) gives 30 x 43/150 = 8.6.
            Assert.Contains(Frame + "  chest 0.0 14.3 15.0\n  shrine 14.3 0.0 15.0\n  choice -14.3 0.0 15.0\n  choice 0.0 -14.3 15.0\n  printer 8.6 8.6 15.0\n"
                + "  scrapper -8.6 -8.6 15.0\n  chest 8.6 -8.6 15.0\n  portal 28.7 0.0 15.0\n  teleporter -28.7 0.0 15.0\n  player", map);
        }

        [Fact]
        public void ScanSkipsFansLockedAndUsedButKeepsUsedPrinters()
        {
            string map = Play("fan 0 10\nchest 0 20 locked\nchest 0 30 used\nshrine 0 40 used\nmultishop 0 -50 used\nmultishop 0 -60 locked\nprinter 30 30 used\n"
                + "timedchest 30 -30 used\nportal 100 0 used\nteleporter -100 0 used\ndraw");
            // Of all the used or locked objects, only the used printer is still drawn.
            Assert.Contains(Frame + "  printer 8.6 8.6 15.0\n  player", map);
        }

        [Fact]
        public void ScanRanksShrineOverOptionChestOverChestAndSkipsFansOtherTokensAndTimedChestsWithoutInteractor()
        {
            Host host = Start();
            // One object carries both chest behaviours and is flagged as a shrine, so it must draw
            // as a shrine rather than a choice or chest.
            var shrine = new GameObject("", typeof(ChestBehavior), typeof(OptionChestBehavior), typeof(PurchaseInteraction));
            shrine.GetComponent<PurchaseInteraction>().isShrine = true;
            var option = new GameObject("", typeof(ChestBehavior), typeof(OptionChestBehavior), typeof(PurchaseInteraction));
            option.transform.position = new Vector3(0f, 0f, 50f);
            option.AddComponent<GenericInteraction>().contextToken = "NOT_PORTAL_CONTEXT";
            var fan = new GameObject("", typeof(ChestBehavior), typeof(PurchaseInteraction));
            // The fan token excludes this object, even though it has a ChestBehavior.
            fan.GetComponent<PurchaseInteraction>().contextToken = "FAN_CONTEXT";
            host.Run("timedchest 50 0");
            host.Run("draw");
            // Removing the Interactor makes the second draw drop the timed chest but keep the
            // shrine and choice.
            Object.Destroy(host.Hud.targetBodyObject.GetComponent<Interactor>());
            host.Run("draw");
            Object.Destroy(shrine);
            Object.Destroy(option);
            Object.Destroy(fan);
            host.End();
            string both = "  shrine 0.0 0.0 15.0\n  choice 0.0 14.3 15.0\n";
            // The two frames differ only by the timed chest at (50, 0), which is 14.3 on the x
            // axis.
            Assert.Contains(Frame + both + "  chest 14.3 0.0 15.0\n  player 0.0 0.0 13.4\n" + Frame + both + "  player", host.Output.ToString());
        }

        [Fact]
        public void DrawingPlacesIconsAroundTheBodyScaledByRangeAndIconSize()
        {
            Host host = Start();
            foreach (string line in new[] { "option Размер значков 50", "player 10 10", "chest 20 60", "draw" })
                host.Run(line);
            int vertices = host.Hud.GetComponentInChildren<MapView>(true).GetComponent<CanvasRenderer>().vertices.Length;
            host.End();
            // The background panel's 15 vertices, then a quad per icon.
            Assert.Equal(15 + 8, vertices);
            // At 50% icon size, 15 becomes 7.5 and the player's 13.4 becomes 6.7. The chest at
            // (20, 60) maps to 20 x 43/150 = 3.1 and 60 x 43/150 = 15.5.
            Assert.Contains(Frame + "  chest 3.1 15.5 7.5\n  player 0.0 0.0 6.7\n", host.Output.ToString());
        }

        [Fact]
        public void OffMapIconsAreDroppedButTeleporterAndPortalsPinnedToTheEdge()
        {
            string map = Play("chest 0 200\nshrine 0 -200\nportal 0 300\nteleporter 600 0\ndraw");
            // Chest and shrine at 200 m are beyond the 150 m range and vanish. The portal at 300 m
            // is clamped to the 43 half-height edge. The teleporter at 600 m is clamped to 111 on
            // the wider x edge.
            Assert.Contains(Frame + "  portal 0.0 43.0 15.0\n  teleporter 111.0 0.0 15.0\n  player", map);
        }

        [Fact]
        public void MapTurnsWithTheCameraYaw()
        {
            // At 90° yaw, the chest ahead at (0, 50) moves to the left, -14.3, and the shrine to
            // the right moves to the top.
            Assert.Contains(Frame + "  chest -14.3 0.0 15.0\n  shrine 0.0 14.3 15.0\n", Play("yaw 90\nchest 0 50\nshrine 50 0\ndraw"));
        }

        [Fact]
        public void HiddenKindsAreSkipped()
        {
            string map = Play("option Сундуки off\noption Стрелка игрока off\nchest 0 50\nshrine 0 -50\ndraw");
            // With chests and the player arrow off, only the shrine remains before the closing
            // line.
            Assert.Contains(Frame + "  shrine 0.0 -14.3 15.0\nno map", map);
        }

        [Fact]
        public void TabOverviewWidensTheRangeUnderTheScoreboardAndReturns()
        {
            string map = Play("chest 0 50\ntab on\ndraw\ntab off\ndraw");
            // The overview frame draws the same chest closer in, at 9.9, with smaller icons. The
            // following normal frame restores 14.3.
            Assert.Contains("104.0, overview\n  chest 0.0 9.9 11.2\n  player 0.0 0.0 10.0\n" + Frame + "  chest 0.0 14.3 15.0\n", map);
            // With the overview option off, pressing Tab never produces an overview frame.
            Assert.DoesNotContain("overview", Play("option Обзор по Tab off\ntab on\ndraw"));
        }
    }
}
