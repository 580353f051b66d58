// Stand-in for Valheim's dedicated server (the game's own classes), plain: a flat world whose Deep North lies north of a
// fixed z line, terrain that starts with no snow painted, one console. Only the members that Plugin.cs, the example host
// and the tests call; the names that Plugin.cs reaches by reflection are kept exactly.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public static class ZoneSystem
{
    // Zones are 64 m squares; zone (0,0) is centred on the origin.
    public const float ZoneSize = 64f;

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s((int)Math.Floor(point.x / ZoneSize + 0.5f), (int)Math.Floor(point.z / ZoneSize + 0.5f));
    }
}

public sealed class WorldGenerator
{
    public const float DeepNorthLine = 8000f;

    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return point.z > DeepNorthLine ? Heightmap.Biome.DeepNorth : Heightmap.Biome.Meadows;
    }

    // The generated ground is flat; its paint is full snow (g) in the Deep North and none elsewhere.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wz, out Color mask, bool preGeneration, bool withMask)
    {
        mask = new Color(0f, biome == Heightmap.Biome.DeepNorth ? 1f : 0f, 0f, 0f);
        return 0f;
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        Meadows,
        DeepNorth,
    }

    public int m_width = 64;
    private Texture2D m_paintMask;

    public bool IsDistantLod { get; set; }

    public Texture2D GetPaintMask()
    {
        return m_paintMask ??= new Texture2D(m_width + 1, m_width + 1);
    }

    // Samples are 1 m apart, centred on the heightmap's position.
    public Vector3 VertexMaskToWorld(int x, int z)
    {
        Vector3 center = transform.position;
        return new Vector3(center.x + x - m_width / 2f, center.y, center.z + z - m_width / 2f);
    }

    // Plain: asks the renderer, which there is not, to rebuild the mesh.
    public void Poke(int delay, bool delayed)
    {
    }
}

public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_pitch;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;

    // The terrain's saved paint, as the last Save left it.
    public Color[] SavedPaint { get; private set; }

    private void Awake()
    {
        s_instances.Add(this);
        m_hmap = GetComponent<Heightmap>();
        m_nview = GetComponent<ZNetView>();
        m_pitch = m_hmap.m_width + 1;
        m_modifiedPaint = new bool[m_pitch * m_pitch];
        m_paintMask = new Color[m_pitch * m_pitch];
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Save(bool clearUnmodified)
    {
        SavedPaint = (Color[])m_paintMask.Clone();
    }
}

public class ZNetView : MonoBehaviour
{
    // A new view is owned by the client peer that made it, not by the server, until the server claims it.
    private bool m_ownedHere;
    private bool m_destroyed;

    public bool IsValid()
    {
        return !m_destroyed;
    }

    public bool IsOwner()
    {
        return m_ownedHere;
    }

    public void ClaimOwnership()
    {
        m_ownedHere = true;
    }

    private void OnDestroy()
    {
        m_destroyed = true;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set by the host: whether it runs as the server.
    public bool m_isServer;

    public bool IsServer()
    {
        return m_isServer;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }
}

public class Player : MonoBehaviour
{
    private static readonly List<Player> s_players = new List<Player>();

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public string GetPlayerName()
    {
        return gameObject.name;
    }

    private void Awake()
    {
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }
}

public class EnvMan : MonoBehaviour
{
    private const int SkipUpdates = 3;
    private int m_skipUpdatesLeft;

    public void SkipToMorning()
    {
        m_skipUpdatesLeft = SkipUpdates;
    }

    public bool IsTimeSkipping()
    {
        return m_skipUpdatesLeft > 0;
    }

    public void FixedUpdate()
    {
        UpdateTimeSkip(0.02f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTimeSkip(float dt)
    {
        if (m_skipUpdatesLeft > 0)
        {
            m_skipUpdatesLeft--;
        }
    }
}

public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }

    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }

        ConsoleCommand command;
        if (s_commands.TryGetValue(words[0], out command))
        {
            command.Action(new ConsoleEventArgs(words, this));
        }
        else
        {
            AddString("Unknown command: " + words[0]);
        }
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent Action;

        /// <summary>
        /// All flags are ignored in this stub and any command runs; the game checks them, cheats
        /// and admin rights among them, before running one.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork, bool onlyServer,
            bool isSecret, bool allowInDevBuild, bool remoteCommand, object optionsFetcher, bool alwaysRefreshTabOptions, bool onlyAdmin,
            bool keepHistory)
        {
            Action = action;
            s_commands[command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        private readonly string[] m_args;

        public ConsoleEventArgs(string[] args, Terminal context)
        {
            m_args = args;
            Context = context;
        }

        public Terminal Context { get; private set; }

        public int TryParameterInt(int parameterIndex, int defaultValue)
        {
            int value;
            return parameterIndex < m_args.Length && int.TryParse(m_args[parameterIndex], out value) ? value : defaultValue;
        }
    }
}
