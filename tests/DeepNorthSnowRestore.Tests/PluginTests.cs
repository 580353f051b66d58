/*
 * Runs the snow-restore plugin through the game classes with xUnit. Each test starts the plugin on
 * a new GameObject and builds a server, players and loaded zones out of components. It then runs
 * console commands or night skips and checks the captured console text, the saved terrain paint,
 * and the state and config files. Zones are placed at zone coordinates times the 64 m zone size.
 * Snow is counted as paint samples whose green channel is exactly 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepNorthSnowRestore.Tests
{
    // The game's state is static: each test runs alone, in its own config folder, and destroys all it made, the plugin included.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Zone 128 is centred at 128 × 64 = 8192 m, north of the 8000 m Deep North line, so all
        /// its samples, from 8160 to 8224 m, lie in the Deep North.
        /// </summary>
        private const int DeepNorthZone = 128;
        /// <summary>
        /// A heightmap 64 wide has 65 × 65 = 4225 paint samples, the count that every fully
        /// restored zone reports.
        /// </summary>
        private const int Samples = 65 * 65;

        /// <summary>
        /// Every GameObject a test makes besides the plugin; Dispose destroys them so the static
        /// lists of players and terrain and the ZNet instance are emptied.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// The plugin's logger and the terminal both write through Console, so this one writer
        /// captures all output once the constructor redirects Console to it.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _stdout = Console.Out;
        private readonly Terminal _terminal = new Terminal();
        private GameObject _plugin;

        public PluginTests()
        {
            // Must be set before any plugin starts, because the plugin base class reads it in its
            // constructor to place the .cfg; a fresh folder gives each test default settings and
            // no state file.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            Console.SetOut(_output);
            WorldGenerator.instance = new WorldGenerator();
        }

        public void Dispose()
        {
            // Stopping the plugin removes its Harmony patches, as the first test checks, so none
            // carry into the next test.
            StopPlugin();
            _made.ForEach(UnityEngine.Object.Destroy);
            WorldGenerator.instance = null;
            Console.SetOut(_stdout);
            Directory.Delete(Paths.ConfigPath, true);
        }

        private static string ConfigFile => Path.Combine(Paths.ConfigPath, DeepNorthSnowRestorePlugin.ModGuid + ".cfg");
        private static string StateFile => Path.Combine(Paths.ConfigPath, DeepNorthSnowRestorePlugin.ModGuid + ".state");

        [Fact]
        public void LoadWritesConfigRegistersCommandAndPatches_DestroyRemovesPatches()
        {
            StartPlugin();

            string config = File.ReadAllText(ConfigFile);
            foreach (string key in new[] { "RestoreAfterSleep", "RadiusZones", "MaxCommandRadiusZones", "MinimumSnowDelta", "ClaimTerrainOwnership", "VerboseZoneLogs" })
            {
                // The leading newline makes each key start a line, as the config writer puts each
                // entry as key = value on its own line.
                Assert.Contains("\n" + key + " = ", config);
            }
            Assert.Contains("Deep North Snow Restore 0.1.0 loaded. Command: snowrestore [radiusZones].", _output.ToString());
            // No ZNet exists in this test, so the command is refused, which still shows it is
            // registered with the terminal.
            Assert.Contains("snowrestore refused (manual command)", Run("snowrestore"));
            // Each patched method lists the plugin's GUID among its patch owners, which ties these
            // patches to the Harmony instance that StopPlugin removes.
            foreach (MethodBase method in new[] { AccessTools.Method(typeof(EnvMan), "UpdateTimeSkip"), AccessTools.Method(typeof(TerrainComp), "Awake") })
            {
                Assert.Contains(DeepNorthSnowRestorePlugin.ModGuid, Harmony.GetPatchInfo(method).Owners);
            }

            StopPlugin();
            Assert.False(Harmony.HasAnyPatches(DeepNorthSnowRestorePlugin.ModGuid));
        }

        [Fact]
        public void CommandRestoresDeepNorthSnowNearThePlayer()
        {
            StartPlugin();
            Server();
            PlayerInZone(0, DeepNorthZone);
            TerrainComp terrain = LoadZone(0, DeepNorthZone);

            // One player, the default radius of 3, one loaded zone and all 4225 samples turned
            // from no paint to full snow; the command also starts restore epoch 1.
            Assert.Contains("snowrestore manual command: playersInDeepNorth=1, radiusZones=3, loadedTerrainComps=1, inspectedZones=1, touchedZones=1, changedSnowValues=4225, note=Started pending Deep North restore epoch 1;", Run("snowrestore"));
            Assert.Equal(Samples, SnowSamples(terrain));
            // The state file records each restored zone with its epoch, which the next start reads
            // back.
            Assert.Contains("zone=0,128;epoch=1", File.ReadAllText(StateFile));
        }

        [Fact]
        public void CommandRefusesOffTheServer_WithNoPlayerInDeepNorth_AndWithNoLoadedTerrain()
        {
            StartPlugin();
            // The ZNet starts as a client, so the first refusal is the server check; each step
            // then clears one refusal to reach the next: the server flag, then the player moved to
            // 8192 m.
            ZNet znet = Make<ZNet>("ZNet");
            Player player = PlayerInZone(0, 0);

            Assert.Contains("this restoration must execute on the server.", Run("snowrestore"));
            znet.m_isServer = true;
            Assert.Contains("no connected player is currently in Deep North.", Run("snowrestore"));
            player.transform.position = new Vector3(0f, 0f, DeepNorthZone * ZoneSystem.ZoneSize);
            Assert.Contains("no loaded TerrainComp instances are available.", Run("snowrestore"));
        }

        [Fact]
        public void CommandRadiusFallsBackForAWord_IsClampedToItsBounds_AndLeavesFartherZonesAlone()
        {
            StartPlugin();
            Server();
            PlayerInZone(0, DeepNorthZone);
            // Zone 4 is four zones from the player's zone: outside the default radius of 3 but
            // inside the maximum of 6.
            TerrainComp far = LoadZone(4, DeepNorthZone);

            // A radius that is not a number falls back to the configured 3, so the far zone is
            // neither inspected nor painted.
            Assert.Contains("radiusZones=3, loadedTerrainComps=1, inspectedZones=0, touchedZones=0", Run("snowrestore deep"));
            Assert.Equal(0, SnowSamples(far));
            // -2 is raised to 0, and 99 is lowered to MaxCommandRadiusZones, 6, which reaches the
            // far zone.
            Assert.Contains("radiusZones=0,", Run("snowrestore -2"));
            Assert.Contains("radiusZones=6, loadedTerrainComps=1, inspectedZones=1, touchedZones=1, changedSnowValues=4225", Run("snowrestore 99"));
            Assert.Equal(Samples, SnowSamples(far));
        }

        [Fact]
        public void OnlyDeepNorthSamplesChangeInAZoneAcrossTheLine()
        {
            StartPlugin();
            Server();
            // The player at 126 × 64 = 8064 m is in the Deep North. Zone 125 spans 7968 to 8032 m
            // across the 8000 m line, and zone 124, from 7904 to 7968 m, lies wholly south.
            PlayerInZone(0, 126);
            TerrainComp across = LoadZone(0, 125);
            LoadZone(0, 124);

            // Only sample rows north of 8000 m change: rows 33 to 64 of zone 125, 32 rows of 65 =
            // 2080 samples. Zone 124 is inspected but not touched.
            Assert.Contains("inspectedZones=2, touchedZones=1, changedSnowValues=2080", Run("snowrestore"));
            // Sample 0 is the southern corner at 7968 m and stays bare; the last sample, at 8032
            // m, is full snow.
            Assert.Equal(0f, across.SavedPaint[0].g);
            Assert.Equal(1f, across.SavedPaint[Samples - 1].g);
        }

        [Fact]
        public void NightSkipRestoresDeepNorthSnowNearPlayers()
        {
            StartPlugin();
            Server();
            PlayerInZone(0, DeepNorthZone);
            TerrainComp terrain = LoadZone(0, DeepNorthZone);

            string output = Sleep();
            Assert.Contains("snowrestore sleep/night skip: started pending Deep North restore epoch 1.", output);
            Assert.Contains("snowrestore sleep/night skip: playersInDeepNorth=1, radiusZones=3, loadedTerrainComps=1, inspectedZones=1, touchedZones=1, changedSnowValues=4225", output);
            Assert.Equal(Samples, SnowSamples(terrain));
        }

        [Fact]
        public void NightSkipWithNobodyInDeepNorthStaysPending_AndDoesNothingWhenTurnedOff()
        {
            StartPlugin();
            Server();
            PlayerInZone(0, 0);

            // With nobody in the Deep North the skip still opens an epoch, left pending for zones
            // that load later.
            Assert.Contains("note=No connected player is currently in Deep North; pending restore will apply when Deep North zones load.", Sleep());
            // With RestoreAfterSleep off, the next skip prints nothing from the plugin, and the
            // state file still holds epoch 1 from the first skip.
            Restart("RestoreAfterSleep = True", "RestoreAfterSleep = False");
            Assert.DoesNotContain("snowrestore", Sleep());
            Assert.Contains("epoch=1", File.ReadAllText(StateFile));
        }

        [Fact]
        public void PendingEpochRestoresZonesAsTheyLoad_ButNotAZoneRestoredThisEpoch()
        {
            StartPlugin();
            Server();
            PlayerInZone(0, DeepNorthZone);
            LoadZone(0, DeepNorthZone);
            Run("snowrestore");

            // While epoch 1 is pending, loading a zone restores it at once through the patched
            // TerrainComp.Awake, with no player and a radius of 0.
            TerrainComp loaded = LoadZone(1, DeepNorthZone);
            Assert.Contains("snowrestore pending sleep restore epoch 1: playersInDeepNorth=0, radiusZones=0, loadedTerrainComps=1, inspectedZones=1, touchedZones=1, changedSnowValues=4225", _output.ToString());
            Assert.Equal(Samples, SnowSamples(loaded));
            Assert.Contains("zone=1,128;epoch=1", File.ReadAllText(StateFile));
            // A new terrain for zone 0,128, already restored in epoch 1, is left bare; SnowSamples
            // gives 0 because that terrain never saved.
            Assert.Equal(0, SnowSamples(LoadZone(0, DeepNorthZone)));
        }

        [Fact]
        public void StateIsReadBackAtTheNextStart()
        {
            StartPlugin();
            Server();
            PlayerInZone(0, DeepNorthZone);
            LoadZone(0, DeepNorthZone);
            Run("snowrestore");

            StopPlugin();
            StartPlugin();
            // After the restart, zone 0,128 stays bare on reload while zone 1,128, not yet
            // restored in epoch 1, gets full snow.
            Assert.Contains("Loaded snowrestore state: epoch=1, restoredZones=1.", _output.ToString());
            Assert.Equal(0, SnowSamples(LoadZone(0, DeepNorthZone)));
            Assert.Equal(Samples, SnowSamples(LoadZone(1, DeepNorthZone)));
        }

        [Fact]
        public void StateFilePassesOverCommentsBlankAndUnreadableLines()
        {
            // Only epoch=2 and the zone 0,127 entry are taken. The rest are a comment, a blank
            // line, a word where a number goes, a line without =, an empty zone, or a zone without
            // an epoch.
            File.WriteAllLines(StateFile, new[] { "# state", "", "epoch=two", "epoch=2", "restored", "zone=;epoch=2", "zone=0,126", "zone=0,128;epoch=x", "zone=0,127;epoch=2" });
            StartPlugin();
            Server();

            Assert.Contains("Loaded snowrestore state: epoch=2, restoredZones=1.", _output.ToString());
            // No player is made, yet zone 0,128 is restored on load, so the epoch 2 read from the
            // file stays pending for zones it does not list.
            Assert.Equal(0, SnowSamples(LoadZone(0, 127)));
            Assert.Equal(Samples, SnowSamples(LoadZone(0, 128)));
        }

        /// <summary>
        /// Each row gives a default as the config writer printed it, its edited form, two texts the
        /// command output must contain and one it must not.
        /// </summary>
        [Theory]
        [InlineData("ClaimTerrainOwnership = True", "ClaimTerrainOwnership = False", "touchedZones=0, changedSnowValues=0", "skippedNotOwner=1", "changed 4225")]
        [InlineData("MinimumSnowDelta = 0.001", "MinimumSnowDelta = 1", "touchedZones=1, changedSnowValues=0", "zone 1,128: changed 0", "changed 4225")]
        [InlineData("RadiusZones = 3", "RadiusZones = 0", "radiusZones=0, loadedTerrainComps=1, inspectedZones=0", "touchedZones=0", "changed 4225")]
        [InlineData("MaxCommandRadiusZones = 6", "MaxCommandRadiusZones = 0", "radiusZones=0, loadedTerrainComps=1, inspectedZones=0", "touchedZones=0", "changed 4225")]
        [InlineData("VerboseZoneLogs = True", "VerboseZoneLogs = False", "touchedZones=1, changedSnowValues=4225", "changedSnowValues=4225", "zone 1,128: changed")]
        public void EachSettingTakesEffectAtTheNextStart(string setting, string edited, string expected, string alsoExpected, string absent)
        {
            StartPlugin();
            // StartPlugin runs once first so the .cfg exists with its defaults for Restart to
            // edit.
            Restart(setting, edited);
            Server();
            PlayerInZone(0, DeepNorthZone);
            LoadZone(1, DeepNorthZone);

            // With claiming off, the new network view is not owned here and the zone is skipped.
            // With MinimumSnowDelta 1, the step from 0 to 1 counts as no change. A radius of 0
            // from either setting leaves zone 1 out. The per-zone line disappears with
            // VerboseZoneLogs off.
            string output = Run("snowrestore");
            Assert.Contains(expected, output);
            Assert.Contains(alsoExpected, output);
            Assert.DoesNotContain(absent, output);
        }

        private void StartPlugin()
        {
            _plugin = new GameObject("BepInEx_Manager");
            _plugin.AddComponent<DeepNorthSnowRestorePlugin>();
        }

        private void StopPlugin()
        {
            // Checked so that Dispose can call it after a test that already stopped the plugin.
            if (_plugin != null)
            {
                UnityEngine.Object.Destroy(_plugin);
                _plugin = null;
            }
        }

        // Stops the plugin, edits its .cfg as a user would and starts it again.
        private void Restart(string setting, string edited)
        {
            StopPlugin();
            // Replace matches the exact text the config writer produced; if it finds nothing, the
            // file is left as it was.
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace(setting, edited));
            StartPlugin();
        }

        private T Make<T>(string name) where T : Component, new()
        {
            GameObject gameObject = new GameObject(name);
            _made.Add(gameObject);
            return gameObject.AddComponent<T>();
        }

        private void Server()
        {
            Make<ZNet>("ZNet").m_isServer = true;
        }

        private Player PlayerInZone(int x, int z)
        {
            Player player = Make<Player>("Ragnar");
            // Zone x,z is centred at x × 64, z × 64 m, so this puts the player on that zone's
            // centre.
            player.transform.position = new Vector3(x * ZoneSystem.ZoneSize, 0f, z * ZoneSystem.ZoneSize);
            return player;
        }

        // As the game loads a zone: its terrain's heightmap, network view and terrain paint, centred on the zone.
        private TerrainComp LoadZone(int x, int z)
        {
            // Added to _made so Dispose destroys it. Heightmap and ZNetView must come before
            // TerrainComp, whose Awake looks them up at once.
            GameObject terrain = new GameObject("Terrain");
            _made.Add(terrain);
            terrain.transform.position = new Vector3(x * ZoneSystem.ZoneSize, 0f, z * ZoneSystem.ZoneSize);
            terrain.AddComponent<Heightmap>();
            terrain.AddComponent<ZNetView>();
            return terrain.AddComponent<TerrainComp>();
        }

        private string Run(string line)
        {
            // Cleared first so the result holds only this command's output; tests that read
            // _output directly see everything since the last clear.
            _output.GetStringBuilder().Clear();
            _terminal.TryRunCommand(line);
            return _output.ToString();
        }

        private string Sleep()
        {
            // A new EnvMan per call; the loop drives fixed updates until the skip ends, which the
            // plugin's patch on the time-skip update sees.
            EnvMan envMan = Make<EnvMan>("EnvMan");
            _output.GetStringBuilder().Clear();
            envMan.SkipToMorning();
            while (envMan.IsTimeSkipping())
            {
                envMan.FixedUpdate();
            }
            return _output.ToString();
        }

        private static int SnowSamples(TerrainComp terrain)
        {
            // A terrain that never saved has no SavedPaint and counts 0; otherwise only samples
            // whose green channel is exactly 1, full snow, count.
            return terrain.SavedPaint == null ? 0 : terrain.SavedPaint.Count(color => color.g == 1f);
        }
    }
}
