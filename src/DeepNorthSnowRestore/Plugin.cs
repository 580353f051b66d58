/*
 * Repaints the snow channel of Deep North terrain paint on the server, either after a completed
 * sleep/night skip or through the snowrestore console command. Both paths go through SnowRestorer,
 * which reads private TerrainComp fields by reflection. It raises each Deep North paint sample's
 * green channel to the value world generation yields, then saves the component and records its
 * zone. SnowRestoreState keeps an epoch counter and a zone-to-epoch map in a text file, so
 * components that load later are repainted by a TerrainComp.Awake postfix until their zone is
 * recorded for the current epoch. RestoreReport gathers the counts that end up in the log or
 * console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DeepNorthSnowRestore
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public sealed class DeepNorthSnowRestorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the state file name, so changing it makes Load look
        /// for a different file and start again from epoch 0.
        /// </summary>
        public const string ModGuid = "com.zalteto.valheim.deepnorthsnowrestore";
        public const string ModName = "Deep North Snow Restore";
        public const string ModVersion = "0.1.0";

        /// <summary>
        /// Static because the Harmony patch classes and the static console handler read these
        /// without a plugin instance.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _restoreAfterSleep;
        /// <summary>
        /// Used as the sleep-path radius and as the command's default radius; both paths clamp it
        /// to MaxCommandRadiusZones.
        /// </summary>
        private static ConfigEntry<int> _radiusZones;
        private static ConfigEntry<int> _maxCommandRadiusZones;
        private static ConfigEntry<float> _minimumSnowDelta;
        private static ConfigEntry<bool> _claimTerrainOwnership;
        private static ConfigEntry<bool> _verboseZoneLogs;
        private static Harmony _harmony;

        /// <summary>
        /// State is loaded and the restorer initialized before PatchAll, because the
        /// TerrainComp.Awake postfix can run as soon as patches apply and reads both the epoch and
        /// the config entries passed to Initialize.
        /// </summary>
        private void Awake()
        {
            _log = Logger;
            _restoreAfterSleep = Config.Bind("General", "RestoreAfterSleep", true, "Restore Deep North ground snow once after a successful sleep/night skip.");
            _radiusZones = Config.Bind("General", "RadiusZones", 3, "Zone radius around Deep North players to process. Only loaded terrain components are touched.");
            _maxCommandRadiusZones = Config.Bind("Safety", "MaxCommandRadiusZones", 6, "Hard cap for the optional snowrestore command radius argument.");
            _minimumSnowDelta = Config.Bind("Safety", "MinimumSnowDelta", 0.001f, "Minimum missing snow value required before a paint sample is changed.");
            _claimTerrainOwnership = Config.Bind("Safety", "ClaimTerrainOwnership", true, "On the server, claim ownership of loaded TerrainComp ZNetViews before saving if needed.");
            _verboseZoneLogs = Config.Bind("Logging", "VerboseZoneLogs", true, "Log each touched zone and changed snow sample count.");

            SnowRestoreState.Load(_log);
            SnowRestorer.Initialize(_log, _minimumSnowDelta, _claimTerrainOwnership, _verboseZoneLogs);
            RegisterConsoleCommand();
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();
            _log.LogInfo($"{ModName} {ModVersion} loaded. Command: snowrestore [radiusZones].");
        }

        /// <summary>
        /// Removes only the patches registered under this plugin's Harmony id.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        private static void RegisterConsoleCommand()
        {
            // Constructing the command object is what registers "snowrestore"; the trailing
            // positional flags are passed straight to the game's constructor.
            new Terminal.ConsoleCommand(
                "snowrestore",
                "Restore generated Deep North ground snow near players. Optional: snowrestore [radiusZones]",
                RunSnowRestoreCommand,
                false,
                true,
                true,
                false,
                false,
                false,
                null,
                false,
                true,
                true);
        }

        /// <summary>
        /// Radius comes from the first argument, or RadiusZones when TryParameterInt falls back,
        /// then is clamped to [0, max(0, MaxCommandRadiusZones)]; with the default cap of 6,
        /// "snowrestore 10" runs at 6 and "snowrestore -2" at 0.
        /// </summary>
        private static void RunSnowRestoreCommand(Terminal.ConsoleEventArgs args)
        {
            int radius = Clamp(args.TryParameterInt(1, _radiusZones.Value), 0, Math.Max(0, _maxCommandRadiusZones.Value));
            // The manual path refuses without a Deep North player and starts a new epoch only
            // after that check passes.
            RestoreReport report = SnowRestorer.RestoreNearDeepNorthPlayers(radius, "manual command", requireDeepNorthPlayer: true, markCurrentEpoch: true, beginPendingEpoch: true);
            string message = report.ToConsoleString();
            // The restorer already logs the report, so a missing console context only loses the
            // on-screen echo.
            if (args != null && args.Context != null)
            {
                args.Context.AddString(message);
            }
        }

        /// <summary>
        /// The epoch starts before the scan and whether or not anyone is in Deep North, so zones
        /// that load later are still repainted by the Awake postfix; requireDeepNorthPlayer is
        /// false so an empty Deep North becomes a note instead of a refusal.
        /// </summary>
        private static void RestoreAfterCompletedTimeSkip()
        {
            if (!_restoreAfterSleep.Value)
            {
                return;
            }

            int epoch = SnowRestoreState.BeginNewEpoch();
            _log.LogInfo($"snowrestore sleep/night skip: started pending Deep North restore epoch {epoch}.");
            RestoreReport report = SnowRestorer.RestoreNearDeepNorthPlayers(
                Clamp(_radiusZones.Value, 0, Math.Max(0, _maxCommandRadiusZones.Value)),
                "sleep/night skip",
                requireDeepNorthPlayer: false,
                markCurrentEpoch: true,
                beginPendingEpoch: false);

            // Refusals are already written as warnings inside the restorer, so only non-refused
            // summaries are logged here.
            if (!report.Refused)
            {
                _log.LogInfo(report.ToLogString());
            }
        }

        /// <summary>
        /// Expects min &lt;= max, which both callers ensure by passing 0 and max(0, cap); for
        /// example Clamp(9, 0, 6) gives 6.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Prefix records whether a time skip was running before UpdateTimeSkip, and Postfix acts
        /// only when it was running before and has stopped after, so the restore fires once on the
        /// call that ends the skip.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "UpdateTimeSkip")]
        private static class EnvManUpdateTimeSkipPatch
        {
            private static void Prefix(EnvMan __instance, out bool __state)
            {
                __state = __instance != null && __instance.IsTimeSkipping();
            }

            private static void Postfix(EnvMan __instance, bool __state)
            {
                if (!__state || __instance == null)
                {
                    return;
                }

                if (__instance.IsTimeSkipping())
                {
                    return;
                }

                // Clients also run UpdateTimeSkip; only the server starts an epoch and repaints.
                ZNet znet = ZNet.instance;
                if (znet == null || !znet.IsServer())
                {
                    return;
                }

                RestoreAfterCompletedTimeSkip();
            }
        }

        /// <summary>
        /// Each TerrainComp that wakes up is offered to the pending-epoch restore, which filters
        /// out non-server, non-pending, already-restored and LOD cases itself.
        /// </summary>
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        private static class TerrainCompAwakePatch
        {
            private static void Postfix(TerrainComp __instance)
            {
                SnowRestorer.RestoreLoadedTerrainCompIfPending(__instance, "pending sleep restore");
            }
        }
    }

    /// <summary>
    /// Holds the current restore epoch and, per zone key, the last epoch in which that zone was
    /// processed. Every change is written at once to a text file in the BepInEx config folder.
    /// </summary>
    internal static class SnowRestoreState
    {
        /// <summary>
        /// Keys use ZoneKey's "x,y" format, which is also what the zone= lines store.
        /// </summary>
        private static readonly Dictionary<string, int> RestoredZones = new Dictionary<string, int>();
        private static ManualLogSource _log;
        private static string _statePath;

        /// <summary>
        /// Zero means no epoch has ever started and disables both marking and the pending restore;
        /// BeginNewEpoch keeps it positive afterwards.
        /// </summary>
        public static int CurrentEpoch { get; private set; }

        /// <summary>
        /// Resets in-memory state before reading, so a missing or unreadable file always leaves
        /// epoch 0 and an empty map.
        /// </summary>
        public static void Load(ManualLogSource log)
        {
            _log = log;
            _statePath = Path.Combine(Paths.ConfigPath, DeepNorthSnowRestorePlugin.ModGuid + ".state");
            CurrentEpoch = 0;
            RestoredZones.Clear();

            if (!File.Exists(_statePath))
            {
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(_statePath);
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    // Accepted lines are "# comment", "epoch=N" and "zone=x,y;epoch=N"; anything
                    // else is ignored, and if epoch= appears more than once the last parsable one
                    // wins.
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("epoch=", StringComparison.OrdinalIgnoreCase))
                    {
                        int epoch;
                        if (int.TryParse(line.Substring("epoch=".Length), out epoch))
                        {
                            // A negative stored epoch is read as 0, which means nothing is
                            // pending.
                            CurrentEpoch = Math.Max(0, epoch);
                        }
                    }
                    else if (line.StartsWith("zone=", StringComparison.OrdinalIgnoreCase))
                    {
                        ParseZoneLine(line);
                    }
                }

                _log.LogInfo($"Loaded snowrestore state: epoch={CurrentEpoch}, restoredZones={RestoredZones.Count}.");
            }
            catch (Exception ex)
            {
                // Any read failure discards whatever was parsed so far, so a half-read file cannot
                // leave zones marked against the wrong epoch.
                _log.LogWarning($"Could not load snowrestore state file: {ex.Message}");
                CurrentEpoch = 0;
                RestoredZones.Clear();
            }
        }

        public static int BeginNewEpoch()
        {
            // Wraps from int.MaxValue to 1 rather than overflowing, so the epoch stays positive
            // and pending.
            CurrentEpoch = CurrentEpoch == int.MaxValue ? 1 : CurrentEpoch + 1;
            // Clearing the map makes every zone count as unrestored for the new epoch; the file is
            // saved at once, so a restart keeps the pending epoch.
            RestoredZones.Clear();
            Save();
            return CurrentEpoch;
        }

        public static bool HasPendingEpoch()
        {
            return CurrentEpoch > 0;
        }

        public static bool IsRestoredThisEpoch(string zoneKey)
        {
            int restoredEpoch;
            // Entries from older epochs count as unrestored; a zone stored with epoch 3 while
            // CurrentEpoch is 4 returns false.
            return CurrentEpoch > 0 && RestoredZones.TryGetValue(zoneKey, out restoredEpoch) && restoredEpoch >= CurrentEpoch;
        }

        public static void MarkRestoredThisEpoch(string zoneKey)
        {
            if (CurrentEpoch <= 0 || string.IsNullOrEmpty(zoneKey))
            {
                return;
            }

            // Each mark rewrites the whole file through Save, so a scan touching many zones writes
            // it once per zone.
            RestoredZones[zoneKey] = CurrentEpoch;
            Save();
        }

        private static void ParseZoneLine(string line)
        {
            // For "zone=12,-5;epoch=4" the payload splits into "12,-5" and "epoch=4", giving key
            // "12,-5" with epoch 4.
            string payload = line.Substring("zone=".Length);
            string[] parts = payload.Split(';');
            if (parts.Length == 0)
            {
                return;
            }

            int epoch = 0;
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.StartsWith("epoch=", StringComparison.OrdinalIgnoreCase))
                {
                    // A failed TryParse sets epoch to 0, so a malformed epoch part drops the zone
                    // line through the check below.
                    int.TryParse(part.Substring("epoch=".Length), out epoch);
                }
            }

            string zone = parts[0].Trim();
            // Zone lines without a positive epoch are not kept, so they count as unrestored.
            if (zone.Length > 0 && epoch > 0)
            {
                RestoredZones[zone] = epoch;
            }
        }

        private static void Save()
        {
            // Before Load sets the path there is nowhere to write, so saving is skipped.
            if (string.IsNullOrEmpty(_statePath))
            {
                return;
            }

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Deep North Snow Restore state");
                sb.AppendLine($"epoch={CurrentEpoch}");
                foreach (KeyValuePair<string, int> kv in RestoredZones)
                {
                    sb.Append("zone=");
                    sb.Append(kv.Key);
                    sb.Append(";epoch=");
                    sb.Append(kv.Value);
                    sb.AppendLine();
                }

                // Writes the current epoch first, then one zone line per map entry in the same
                // format Load parses; failures are only logged and the in-memory state stays as it
                // is.
                File.WriteAllText(_statePath, sb.ToString());
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"Could not save snowrestore state file: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Does the repainting: it finds Deep North players, picks the loaded terrain components near
    /// them and rewrites their paint samples. Both entry points check reflection, server role and
    /// WorldGenerator first.
    /// </summary>
    internal static class SnowRestorer
    {
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private const BindingFlags PrivateStatic = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// Looked up once when the type initializes; if any of these members is not found,
        /// ReflectionReady refuses every run instead of failing mid-repaint.
        /// </summary>
        private static readonly FieldInfo TerrainCompInstancesField = typeof(TerrainComp).GetField("s_instances", PrivateStatic);
        private static readonly FieldInfo TerrainCompHeightmapField = typeof(TerrainComp).GetField("m_hmap", PrivateInstance);
        private static readonly FieldInfo TerrainCompNetViewField = typeof(TerrainComp).GetField("m_nview", PrivateInstance);
        private static readonly FieldInfo TerrainCompPitchField = typeof(TerrainComp).GetField("m_pitch", PrivateInstance);
        private static readonly FieldInfo TerrainCompModifiedPaintField = typeof(TerrainComp).GetField("m_modifiedPaint", PrivateInstance);
        private static readonly FieldInfo TerrainCompPaintMaskField = typeof(TerrainComp).GetField("m_paintMask", PrivateInstance);
        /// <summary>
        /// Found by name among non-public instance methods and invoked with a single bool argument
        /// in RestoreTerrainComp.
        /// </summary>
        private static readonly MethodInfo TerrainCompSaveMethod = typeof(TerrainComp).GetMethod("Save", PrivateInstance);

        private static ManualLogSource _log;
        private static ConfigEntry<float> _minimumSnowDelta;
        private static ConfigEntry<bool> _claimTerrainOwnership;
        private static ConfigEntry<bool> _verboseZoneLogs;

        public static void Initialize(ManualLogSource log, ConfigEntry<float> minimumSnowDelta, ConfigEntry<bool> claimTerrainOwnership, ConfigEntry<bool> verboseZoneLogs)
        {
            _log = log;
            _minimumSnowDelta = minimumSnowDelta;
            _claimTerrainOwnership = claimTerrainOwnership;
            _verboseZoneLogs = verboseZoneLogs;
        }

        /// <summary>
        /// Checks run in this order: reflection, server role, WorldGenerator, Deep North players,
        /// optional epoch start, then loaded terrain. Each early exit returns a report that is
        /// either refused or carries a note.
        /// </summary>
        public static RestoreReport RestoreNearDeepNorthPlayers(int radiusZones, string reason, bool requireDeepNorthPlayer, bool markCurrentEpoch, bool beginPendingEpoch)
        {
            RestoreReport report = new RestoreReport(reason, radiusZones);

            if (!ReflectionReady(report))
            {
                return report;
            }

            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer())
            {
                report.Refuse("Refusing to run: this restoration must execute on the server.");
                LogRefusal(report);
                return report;
            }

            WorldGenerator worldGenerator = WorldGenerator.instance;
            if (worldGenerator == null)
            {
                report.Refuse("Refusing to run: WorldGenerator is not ready.");
                LogRefusal(report);
                return report;
            }

            List<PlayerZone> deepNorthPlayers = FindDeepNorthPlayers(worldGenerator);
            report.DeepNorthPlayerCount = deepNorthPlayers.Count;
            // With requireDeepNorthPlayer false this is a normal, non-refused report, so the sleep
            // caller still logs its summary.
            if (deepNorthPlayers.Count == 0)
            {
                if (requireDeepNorthPlayer)
                {
                    report.Refuse("Refusing to run: no connected player is currently in Deep North.");
                    LogRefusal(report);
                }
                else
                {
                    report.Note = "No connected player is currently in Deep North; pending restore will apply when Deep North zones load.";
                    LogReport(report);
                }
                return report;
            }

            // Starts the epoch after players are confirmed but before the terrain check, so a
            // later "no loaded TerrainComp" refusal still leaves the new epoch pending for
            // components that load afterwards.
            if (beginPendingEpoch)
            {
                int epoch = SnowRestoreState.BeginNewEpoch();
                report.Note = $"Started pending Deep North restore epoch {epoch}; unloaded Deep North zones will restore when loaded.";
            }

            List<TerrainComp> loadedTerrain = GetLoadedTerrainComps();
            report.LoadedTerrainComps = loadedTerrain.Count;
            if (loadedTerrain.Count == 0)
            {
                report.Refuse("Refusing to run: no loaded TerrainComp instances are available.");
                LogRefusal(report);
                return report;
            }

            // Several components can share a zone, so the set counts each zone once for
            // InspectedZoneCount.
            HashSet<string> inspectedZones = new HashSet<string>();

            for (int i = 0; i < loadedTerrain.Count; i++)
            {
                TerrainComp terrainComp = loadedTerrain[i];
                if (terrainComp == null)
                {
                    continue;
                }

                Heightmap heightmap = TerrainCompHeightmapField.GetValue(terrainComp) as Heightmap;
                // Distant LOD heightmaps are skipped, so only full-detail terrain is repainted.
                if (heightmap == null || heightmap.IsDistantLod)
                {
                    continue;
                }

                Vector3 worldCenter = heightmap.transform.position;
                Vector2s zone = ZoneSystem.GetZone(worldCenter);
                // The zone is taken from the heightmap's world position, so a component counts as
                // in range by its centre only.
                if (!IsNearAnyDeepNorthPlayer(zone, deepNorthPlayers, radiusZones))
                {
                    continue;
                }

                string zoneKey = ZoneKey(zone);
                inspectedZones.Add(zoneKey);
                // The return value is ignored here; skips and changes are counted in the shared
                // report instead.
                RestoreTerrainComp(terrainComp, heightmap, zone, worldGenerator, report, markCurrentEpoch);
            }

            report.InspectedZoneCount = inspectedZones.Count;
            LogReport(report);
            return report;
        }

        /// <summary>
        /// Runs for every woken TerrainComp, so the cheap epoch and null checks come first; the
        /// first report exists only so ReflectionReady can log a refusal.
        /// </summary>
        public static void RestoreLoadedTerrainCompIfPending(TerrainComp terrainComp, string reason)
        {
            if (!SnowRestoreState.HasPendingEpoch() || terrainComp == null)
            {
                return;
            }

            RestoreReport report = new RestoreReport(reason, 0);
            if (!ReflectionReady(report))
            {
                return;
            }

            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer())
            {
                return;
            }

            WorldGenerator worldGenerator = WorldGenerator.instance;
            if (worldGenerator == null)
            {
                return;
            }

            Heightmap heightmap = TerrainCompHeightmapField.GetValue(terrainComp) as Heightmap;
            if (heightmap == null || heightmap.IsDistantLod)
            {
                return;
            }

            Vector2s zone = ZoneSystem.GetZone(heightmap.transform.position);
            string zoneKey = ZoneKey(zone);
            // A zone already recorded for this epoch is skipped, so this path repaints each zone
            // at most once per epoch; the manual scan does not check this.
            if (SnowRestoreState.IsRestoredThisEpoch(zoneKey))
            {
                return;
            }

            // The reason text carries the epoch number so log lines from different epochs can be
            // told apart.
            RestoreReport perComponentReport = new RestoreReport(reason + " epoch " + SnowRestoreState.CurrentEpoch, 0);
            perComponentReport.LoadedTerrainComps = 1;
            perComponentReport.InspectedZoneCount = 1;
            bool saved = RestoreTerrainComp(terrainComp, heightmap, zone, worldGenerator, perComponentReport, true);
            // Unchanged or skipped components are not logged, to keep every terrain load from
            // producing a log line.
            if (saved && perComponentReport.ChangedSnowValues > 0)
            {
                LogReport(perComponentReport);
            }
        }

        private static bool ReflectionReady(RestoreReport report)
        {
            if (TerrainCompInstancesField == null ||
                TerrainCompHeightmapField == null ||
                TerrainCompNetViewField == null ||
                TerrainCompPitchField == null ||
                TerrainCompModifiedPaintField == null ||
                TerrainCompPaintMaskField == null ||
                TerrainCompSaveMethod == null)
            {
                report.Refuse("Refusing to run: current Valheim TerrainComp internals do not match the inspected layout.");
                LogRefusal(report);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The biome comes from world generation at the player's position, so it does not depend on
        /// the terrain's current paint.
        /// </summary>
        private static List<PlayerZone> FindDeepNorthPlayers(WorldGenerator worldGenerator)
        {
            List<PlayerZone> result = new List<PlayerZone>();
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null)
                {
                    continue;
                }

                Vector3 position = player.transform.position;
                Heightmap.Biome biome = worldGenerator.GetBiome(position);
                if (biome == Heightmap.Biome.DeepNorth)
                {
                    result.Add(new PlayerZone(player.GetPlayerName(), ZoneSystem.GetZone(position)));
                }
            }

            return result;
        }

        private static List<TerrainComp> GetLoadedTerrainComps()
        {
            // The static list is copied so the caller iterates a snapshot even if the live list
            // changes while components are repainted.
            List<TerrainComp> instances = TerrainCompInstancesField.GetValue(null) as List<TerrainComp>;
            if (instances == null)
            {
                return new List<TerrainComp>();
            }

            return new List<TerrainComp>(instances);
        }

        /// <summary>
        /// Uses a square of zones around each player; with radius 3 and a player in zone (10,-4),
        /// zone (13,-7) is inside and (14,-4) is not; radius 0 means the player's own zone only.
        /// </summary>
        private static bool IsNearAnyDeepNorthPlayer(Vector2s zone, List<PlayerZone> players, int radiusZones)
        {
            for (int i = 0; i < players.Count; i++)
            {
                Vector2s p = players[i].Zone;
                int dx = Math.Abs(zone.x - p.x);
                int dz = Math.Abs(zone.y - p.y);
                if (dx <= radiusZones && dz <= radiusZones)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the component had at least one Deep North sample and was processed,
        /// even if nothing changed; it returns false when the component was skipped for network,
        /// ownership or paint-data reasons or has no Deep North samples.
        /// </summary>
        private static bool RestoreTerrainComp(TerrainComp terrainComp, Heightmap heightmap, Vector2s zone, WorldGenerator worldGenerator, RestoreReport report, bool markCurrentEpoch)
        {
            ZNetView nview = TerrainCompNetViewField.GetValue(terrainComp) as ZNetView;
            if (nview == null || !nview.IsValid())
            {
                report.SkippedInvalidNetView++;
                return false;
            }

            // When claiming is off, or the claim has not taken effect by the recheck, the
            // component is counted as not owned and left alone.
            if (!nview.IsOwner())
            {
                if (_claimTerrainOwnership.Value)
                {
                    nview.ClaimOwnership();
                }

                if (!nview.IsOwner())
                {
                    report.SkippedNotOwner++;
                    return false;
                }
            }

            int pitch = (int)TerrainCompPitchField.GetValue(terrainComp);
            bool[] modifiedPaint = TerrainCompModifiedPaintField.GetValue(terrainComp) as bool[];
            Color[] paintMask = TerrainCompPaintMaskField.GetValue(terrainComp) as Color[];
            // Both arrays are indexed with the same sample index, so differing lengths or a
            // non-positive pitch would misplace or overrun samples.
            if (pitch <= 0 || modifiedPaint == null || paintMask == null || modifiedPaint.Length != paintMask.Length)
            {
                report.SkippedBadPaintData++;
                return false;
            }

            Texture2D texture = heightmap.GetPaintMask();
            int changedSamples = 0;
            int deepNorthSamples = 0;
            // A negative configured delta is treated as 0, so any target above the current value
            // triggers a change.
            float minDelta = Mathf.Max(0f, _minimumSnowDelta.Value);

            for (int index = 0; index < paintMask.Length; index++)
            {
                // Samples are laid out row by row, pitch wide; with a pitch of 65, index 130 is x
                // 0, z 2.
                int x = index % pitch;
                int z = index / pitch;
                Vector3 worldPos = heightmap.VertexMaskToWorld(x, z);
                // Biome is checked per sample, so a component on a biome border only changes its
                // Deep North samples.
                Heightmap.Biome biome = worldGenerator.GetBiome(worldPos);
                if (biome != Heightmap.Biome.DeepNorth)
                {
                    continue;
                }

                deepNorthSamples++;
                Color target;
                // The green channel of the color returned here is taken as the target snow amount
                // and clamped to [0, 1], as the current value is.
                worldGenerator.GetBiomeHeight(Heightmap.Biome.DeepNorth, worldPos.x, worldPos.z, out target, false, true);
                float targetSnow = Mathf.Clamp01(target.g);
                float currentSnow = Mathf.Clamp01(paintMask[index].g);

                // Keep the sample's other paint channels; only raise the snow channel.
                if (targetSnow > 0f && currentSnow + minDelta < targetSnow)
                {
                    // Snow is only raised, never lowered; with minDelta 0.001 and target 0.9, a
                    // current 0.4 becomes 0.9, while 0.8995 stays because 0.9005 is not below 0.9.
                    Color repaired = paintMask[index];
                    repaired.g = targetSnow;
                    paintMask[index] = repaired;
                    modifiedPaint[index] = true;
                    if (texture != null)
                    {
                        // Pixels are only staged here; the single Apply after the loop uploads all
                        // of them at once.
                        texture.SetPixel(x, z, repaired);
                    }
                    changedSamples++;
                }
            }

            // Components with no Deep North samples are neither reported nor marked, so the
            // pending path checks them again each time they load.
            if (deepNorthSamples == 0)
            {
                return false;
            }

            string zoneKey = ZoneKey(zone);
            report.AddTouchedZone(zoneKey, changedSamples);

            // A zone that already has enough snow is reported with zero changes and marked, but
            // nothing is saved.
            if (changedSamples <= 0)
            {
                if (markCurrentEpoch)
                {
                    SnowRestoreState.MarkRestoredThisEpoch(zoneKey);
                }
                return true;
            }

            if (texture != null)
            {
                texture.Apply();
            }

            // Save and Poke run only when at least one sample changed.
            TerrainCompSaveMethod.Invoke(terrainComp, new object[] { false });
            heightmap.Poke(1, true);
            report.ChangedSnowValues += changedSamples;
            // Marking comes after the reflective Save, so an exception from Save leaves the zone
            // unmarked and eligible again.
            if (markCurrentEpoch)
            {
                SnowRestoreState.MarkRestoredThisEpoch(zoneKey);
            }
            return true;
        }

        private static void LogRefusal(RestoreReport report)
        {
            if (_log != null)
            {
                _log.LogWarning(report.ToLogString());
            }
        }

        /// <summary>
        /// Writes the summary line, then one line per touched zone when VerboseZoneLogs is on.
        /// </summary>
        private static void LogReport(RestoreReport report)
        {
            if (_log == null)
            {
                return;
            }

            _log.LogInfo(report.ToLogString());
            if (!_verboseZoneLogs.Value)
            {
                return;
            }

            for (int i = 0; i < report.ZoneResults.Count; i++)
            {
                ZoneRestoreResult result = report.ZoneResults[i];
                _log.LogInfo($"snowrestore zone {result.Zone}: changed {result.ChangedSnowValues} snow values");
            }
        }

        private static string ZoneKey(Vector2s zone)
        {
            // Zone (12,-5) becomes "12,-5", the same key format stored in the state file.
            return zone.x + "," + zone.y;
        }

        /// <summary>
        /// Pairs a Deep North player's name with the zone they stand in, for the radius test.
        /// </summary>
        private struct PlayerZone
        {
            public readonly string PlayerName;
            public readonly Vector2s Zone;

            public PlayerZone(string playerName, Vector2s zone)
            {
                PlayerName = playerName;
                Zone = zone;
            }
        }
    }

    /// <summary>
    /// Collects one run's outcome: refusal state, counts, skip counters and per-zone change totals.
    /// One is created per scan or per pending component.
    /// </summary>
    internal sealed class RestoreReport
    {
        /// <summary>
        /// Indexes the same objects held in ZoneResults, so a zone reached by several components
        /// merges into one entry while the list keeps first-seen order for logging.
        /// </summary>
        private readonly Dictionary<string, ZoneRestoreResult> _zonesByKey = new Dictionary<string, ZoneRestoreResult>();

        public RestoreReport(string reason, int radiusZones)
        {
            Reason = reason;
            RadiusZones = radiusZones;
            ZoneResults = new List<ZoneRestoreResult>();
        }

        public string Reason { get; private set; }
        public int RadiusZones { get; private set; }
        public bool Refused { get; private set; }
        public string RefusalReason { get; private set; }
        public string Note { get; set; }
        public int DeepNorthPlayerCount { get; set; }
        public int LoadedTerrainComps { get; set; }
        public int InspectedZoneCount { get; set; }
        public int ChangedSnowValues { get; set; }
        public int SkippedNotOwner { get; set; }
        public int SkippedInvalidNetView { get; set; }
        public int SkippedBadPaintData { get; set; }
        public List<ZoneRestoreResult> ZoneResults { get; private set; }

        /// <summary>
        /// Only flags the report; callers return right after refusing.
        /// </summary>
        public void Refuse(string reason)
        {
            Refused = true;
            RefusalReason = reason;
        }

        public void AddTouchedZone(string zoneKey, int changedSnowValues)
        {
            ZoneRestoreResult existing;
            // Updating through the dictionary changes the shared object that is also in
            // ZoneResults; adding "3,4" with 5 and then 2 leaves one entry of 7.
            if (_zonesByKey.TryGetValue(zoneKey, out existing))
            {
                existing.ChangedSnowValues += changedSnowValues;
                return;
            }

            ZoneRestoreResult result = new ZoneRestoreResult(zoneKey, changedSnowValues);
            _zonesByKey.Add(zoneKey, result);
            ZoneResults.Add(result);
        }

        public string ToConsoleString()
        {
            return ToSummaryString();
        }

        public string ToLogString()
        {
            return ToSummaryString();
        }

        /// <summary>
        /// Refused reports print only the reason and refusal text; the skip counters are appended
        /// only when at least one of them is nonzero.
        /// </summary>
        private string ToSummaryString()
        {
            if (Refused)
            {
                return "snowrestore refused (" + Reason + "): " + RefusalReason;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("snowrestore ");
            sb.Append(Reason);
            sb.Append(": playersInDeepNorth=");
            sb.Append(DeepNorthPlayerCount);
            sb.Append(", radiusZones=");
            sb.Append(RadiusZones);
            sb.Append(", loadedTerrainComps=");
            sb.Append(LoadedTerrainComps);
            sb.Append(", inspectedZones=");
            sb.Append(InspectedZoneCount);
            sb.Append(", touchedZones=");
            sb.Append(ZoneResults.Count);
            sb.Append(", changedSnowValues=");
            sb.Append(ChangedSnowValues);
            if (!String.IsNullOrEmpty(Note))
            {
                sb.Append(", note=");
                sb.Append(Note);
            }
            if (SkippedNotOwner > 0 || SkippedInvalidNetView > 0 || SkippedBadPaintData > 0)
            {
                sb.Append(", skippedNotOwner=");
                sb.Append(SkippedNotOwner);
                sb.Append(", skippedInvalidNetView=");
                sb.Append(SkippedInvalidNetView);
                sb.Append(", skippedBadPaintData=");
                sb.Append(SkippedBadPaintData);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A reference type, so the count changed through RestoreReport's dictionary is the same one
    /// seen in its ZoneResults list.
    /// </summary>
    internal sealed class ZoneRestoreResult
    {
        public ZoneRestoreResult(string zone, int changedSnowValues)
        {
            Zone = zone;
            ChangedSnowValues = changedSnowValues;
        }

        public string Zone { get; private set; }
        public int ChangedSnowValues { get; set; }
    }
}
