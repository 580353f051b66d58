// Example host: does the part of BepInEx and Valheim's dedicated server that the plugin needs, on the stand-ins in stubs/.
// Usage: dotnet run --project examples/Host [X Z], then lines on standard input:
//   sleep      runs a night skip to its end
//   goto X Z   moves the player and loads the zones within 2 of it that are not loaded yet
//   other      goes to the game console, e.g. snowrestore 3
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using DeepNorthSnowRestore;
using UnityEngine;

const int LoadRadiusZones = 2;

// BepInEx: the config folder, then the plugin, before the world starts.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// AddComponent runs the plugin's Awake at once, so ConfigPath must be set above: the config path
// is built from it.
GameObject pluginObject = new GameObject("BepInEx_Manager");
pluginObject.AddComponent<DeepNorthSnowRestorePlugin>();

// The server's world: one player, in the Deep North just north of its line unless X Z are given.
new GameObject("ZNet").AddComponent<ZNet>().m_isServer = true;
WorldGenerator.instance = new WorldGenerator();
EnvMan envMan = new GameObject("EnvMan").AddComponent<EnvMan>();
Terminal terminal = new Terminal();
Player player = new GameObject("Player").AddComponent<Player>();
HashSet<Vector2s> loadedZones = new HashSet<Vector2s>();
// 8064 m lies in zone 126 (8064 / 64 = 126), 64 m north of the 8000 m Deep North line.
MovePlayer(args.Length == 2 ? args : new[] { "0", "8064" });

string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 1 && words[0] == "sleep")
    {
        envMan.SkipToMorning();
        while (envMan.IsTimeSkipping())
        {
            envMan.FixedUpdate();
        }
    }
    else if (words.Length == 3 && words[0] == "goto")
    {
        MovePlayer(words[1..]);
    }
    else
    {
        terminal.TryRunCommand(line);
    }
}

UnityEngine.Object.Destroy(pluginObject);

void MovePlayer(string[] xz)
{
    // Invariant culture reads 8064.5 the same in every locale; text that is no number throws and
    // ends the host.
    player.transform.position = new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f, float.Parse(xz[1], CultureInfo.InvariantCulture));
    Vector2s center = ZoneSystem.GetZone(player.transform.position);
    Console.WriteLine($"Player at zone {center.x},{center.y}; loading the zones within {LoadRadiusZones} of it.");
    for (int x = center.x - LoadRadiusZones; x <= center.x + LoadRadiusZones; x++)
    {
        for (int z = center.y - LoadRadiusZones; z <= center.y + LoadRadiusZones; z++)
        {
            // Add is false for a zone already loaded, so going back never builds a second terrain.
            if (loadedZones.Add(new Vector2s(x, z)))
            {
                // As the game loads a zone: its terrain's heightmap, network view and terrain paint, centred on the zone.
                GameObject terrain = new GameObject($"Terrain {x},{z}");
                terrain.transform.position = new Vector3(x * ZoneSystem.ZoneSize, 0f, z * ZoneSystem.ZoneSize);
                // TerrainComp goes last: its Awake looks up the Heightmap and ZNetView with
                // GetComponent.
                terrain.AddComponent<Heightmap>();
                terrain.AddComponent<ZNetView>();
                terrain.AddComponent<TerrainComp>();
            }
        }
    }
}
