/*
 * A dedicated server and players' clients in one test process, each a side of the stand-in host,
 * talking over loopback TCP. The game keeps its single instances in static fields, so each side's
 * objects and its plugin instance are put back in place before that side runs, and Harmony's
 * patches are those of the last plugin loaded only, as in a process with one plugin. The clock is
 * the test's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CrewStats;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class World : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "crewstats-" + Guid.NewGuid().ToString("N"));
    public readonly Host Server;
    readonly List<Host> sides = new List<Host>();
    float now = 1f;

    // files: paths under the server's root and their text, written before it starts.
    public World(params (string path, string text)[] files) : this(null, files) { }

    // locked: one of those files, which another program holds while the server starts.
    public World(string locked, params (string path, string text)[] files)
    {
        foreach (var f in files) Write(f.path, f.text);
        Time.realtimeSinceStartup = now;
        Minimap.m_largeMapOpen = false;
        new Harmony("alrolin.crewstats").UnpatchAll("alrolin.crewstats");
        using (locked == null ? null : new FileStream(ServerPath(locked), FileMode.Open, FileAccess.Read, FileShare.None))
            Server = Host.Server(ServerPath(""), 0);
        sides.Add(Server);
    }

    public string ServerPath(string path) { return Path.Combine(Dir, "server", path); }

    public void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ServerPath(path)));
        File.WriteAllText(ServerPath(path), text);
    }

    public Host Join(string name)
    {
        new Harmony("alrolin.crewstats").UnpatchAll("alrolin.crewstats");
        Host c = Host.Client(name, Path.Combine(Dir, name), Server.net.GetPort());
        sides.Add(c);
        Pump();
        return c;
    }

    public string Run(Host side, string line)
    {
        Plugin.I = side.plugin;
        string output = side.Run(line);
        Pump();
        return output;
    }

    public string Screen(Host side) { return Run(side, "screen"); }

    // Sends a routed call from one side, as the plugin would.
    public void Send(Host from, string rpc, ZPackage pkg, long to)
    {
        Plugin.I = from.plugin;
        from.Enter();
        ZRoutedRpc.instance.InvokeRoutedRPC(to, rpc, pkg);
        Pump();
    }

    public long Uid(string player) { return Server.net.GetPeers().First(p => p.m_playerName == player).m_uid; }

    // Frames on every side until the packages in flight have arrived.
    public void Pump()
    {
        for (int i = 0; i < 8; i++)
        {
            foreach (Host h in sides) { Plugin.I = h.plugin; h.Frame(); }
            Thread.Sleep(3);
        }
    }

    public void Advance(float seconds)
    {
        for (float left = seconds; left > 0f; left -= 5f)
        {
            now += Math.Min(5f, left);
            Time.realtimeSinceStartup = now;
            Pump();
        }
    }

    // The server's stats.tsv after its next save, which comes at most a minute later.
    public string[] Saved()
    {
        Advance(61f);
        return File.ReadAllLines(ServerPath("crewstats-data/stats.tsv"));
    }

    public static double Total(string[] saved, string player, int id)
    {
        string row = saved.FirstOrDefault(l => l.StartsWith("T\t" + player + "\t" + id + "\t"));
        return row == null ? 0 : double.Parse(row.Split('\t')[3], CultureInfo.InvariantCulture);
    }

    // The scene is unloaded, so that the next world starts with no objects of this one.
    public void Dispose()
    {
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
