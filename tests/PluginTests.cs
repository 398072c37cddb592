/*
 * The plugin's server and client work, run through the stand-in host as the game joins them: the
 * plugin loaded, frames, the registered calls and the patched game methods.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CrewStats;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PluginTests
{
    static readonly int Jumps = (int)PlayerStatType.Jumps, Logs = (int)PlayerStatType.Logs;

    static string Player(string name, long lastSeen) { return "P\t" + name + "\t" + lastSeen + "\t1\t0\t0\n"; }

    [Fact]
    public void LoadBindsTheConfigAndAppliesTheElevenPatches()
    {
        using (var w = new World())
        {
            Assert.Equal(11, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("alrolin.crewstats")));
            ConfigFile cfg = w.Server.plugin.Config;
            Assert.Equal(KeyCode.F7, cfg.Bind("Window", "Toggle key", new KeyboardShortcut(KeyCode.None), "").Value.MainKey);
            Assert.Equal(30f, cfg.Bind("Client", "ReportSeconds", 0f, "").Value);
            Assert.Equal(w.ServerPath("crewstats.log"), cfg.Bind("Server", "LogFile", "", "").Value);
        }
    }

    [Fact]
    public void ANewConnectionRegistersTheCallsOnBothSides()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "click Bosses");
            // Only a board that went there and back tells an empty history from an old server.
            Assert.Contains("No boss fight recorded yet", w.Screen(ann));
        }
    }

    [Fact]
    public void TheClientReportsFifteenSecondsAfterSpawnThenOnItsTimerAndAtLogout()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "stat Jumps 5");
            w.Advance(10f);
            w.Run(ann, "stat Jumps 7");
            w.Advance(6f);      // the baseline: 7
            w.Run(ann, "stat Jumps 9");
            w.Advance(31f);     // +2
            w.Run(ann, "stat Jumps 12");
            w.Run(ann, "logout");   // +3
            Assert.Equal(5, World.Total(w.Saved(), "Ann", Jumps));
        }
    }

    [Fact]
    public void ThePatchesCountPotionsPickupsBlocksRollsAndDamage()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Advance(16f);
            foreach (string c in new[] { "drink", "eat", "pickup $item_stone 20 15", "pickup $item_wood 5", "pickup $item_dandelion 3", "block", "block parry", "dodge", "hit slash 20 fire 5" })
                w.Run(ann, c);
            w.Advance(1f);
            w.Run(ann, "dodge");    // a second roll, once the first has ended
            string[] saved = w.Saved();
            Assert.Equal(1, World.Total(saved, "Ann", 1000));
            Assert.Equal(15, World.Total(saved, "Ann", 2010));
            Assert.Equal(5, World.Total(saved, "Ann", 2020));
            Assert.Equal(2, World.Total(saved, "Ann", Plugin.IdBlocks));
            Assert.Equal(1, World.Total(saved, "Ann", Plugin.IdParries));
            Assert.Equal(2, World.Total(saved, "Ann", Plugin.IdRolls));
            Assert.Equal(25, World.Total(saved, "Ann", Plugin.IdDmgAll));
            Assert.Equal(20, World.Total(saved, "Ann", Plugin.IdDmgPhys));
            Assert.Equal(5, World.Total(saved, "Ann", Plugin.IdDmgFire));
            Assert.Equal(0, World.Total(saved, "Ann", Plugin.IdDmgFrost));
        }
    }

    [Fact]
    public void ADeathReachesTheServerWithKillerAndBiomeOnceInEightSeconds()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Advance(16f);
            w.Run(ann, "die $enemy_troll BlackForest");
            w.Advance(5f);
            w.Run(ann, "die Fall");         // the same death told twice
            w.Advance(4f);
            w.Run(ann, "die player:Bo Swamp");
            string[] saved = w.Saved();
            Assert.Equal(new[] { "Ann\tplayer:Bo\t2", "Ann\t$enemy_troll\t8" },
                saved.Where(l => l.StartsWith("X\t")).Select(l => string.Join("\t", l.Split('\t').Skip(2))));
            Assert.Contains("K\tAnn\t$enemy_troll\t1", saved);
        }
    }

    [Fact]
    public void TheServerMergesCreatureKillsAndRecordsABossFromItsToken()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Advance(16f);
            w.Run(ann, "enemy $enemy_eikthyr 1");
            w.Run(ann, "enemy $enemy_greyling 3");
            string[] saved = w.Saved();
            Assert.Equal(1, World.Total(saved, "Ann", Store.CreatureId("$enemy_eikthyr")));
            Assert.Equal(3, World.Total(saved, "Ann", Store.CreatureId("$enemy_greyling")));
            Assert.Contains("N\t" + Store.CreatureId("$enemy_greyling") + "\t$enemy_greyling", saved);
            Assert.Equal(new[] { "$enemy_eikthyr\tAnn" }, saved.Where(l => l.StartsWith("B\t")).Select(l => l.Substring(l.IndexOf('$'))));
        }
    }

    [Fact]
    public void ALoginAfterThreeMinutesAwayIsLoggedAsOfflineProgressAndNotCounted()
    {
        long away = DateTime.Now.AddMinutes(-4).Ticks;
        using (var w = new World(("crewstats-data/stats.tsv", Player("Ann", away) + "L\tAnn\t" + Jumps + "\t5\nL\tAnn\t" + Logs + "\t100\n")))
        {
            Host ann = w.Join("Ann");
            foreach (string c in new[] { "stat Jumps 9", "stat Logs 220", "enemy $enemy_boar 3" }) w.Run(ann, c);
            w.Advance(16f);
            string[] saved = w.Saved();
            Assert.EndsWith(" OFFLINE Ann changed outside this server: Logs cut +120, Jumps +4", File.ReadAllText(w.ServerPath("crewstats.log")).TrimEnd());
            Assert.Equal(0, World.Total(saved, "Ann", Jumps));
            Assert.Contains("O\tAnn\t" + Jumps + "\t4", saved);
        }
    }

    [Fact]
    public void APlayerBeyondTheSixtyFourthIsNotStored()
    {
        string rows = string.Concat(Enumerable.Range(1, 64).Select(i => Player("P" + i, DateTime.Now.Ticks)));
        using (var w = new World(("crewstats-data/stats.tsv", rows)))
        {
            w.Join("Ann");
            string[] saved = w.Saved();
            Assert.Equal(64, saved.Count(l => l.StartsWith("P\t")));
            Assert.DoesNotContain(saved, l => l.StartsWith("P\tAnn\t"));
        }
    }

    static ZPackage Up(bool login, (int id, float v)[] stats, (int id, float v)[] pend, (string token, float v)[] creatures, int count = -1)
    {
        var z = new ZPackage();
        z.Write((byte)2); z.Write(login);
        z.Write(count >= 0 ? count : stats.Length);
        foreach (var s in stats) { z.Write(s.id); z.Write(s.v); }
        z.Write(pend.Length);
        foreach (var s in pend) { z.Write(s.id); z.Write(s.v); }
        z.Write(creatures.Length);
        foreach (var c in creatures) { z.Write(c.token); z.Write(c.v); }
        return z;
    }

    [Fact]
    public void AReportKeepsOnlyKnownStatsClientCountersAndEnemyTokensWithinItsLimits()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            long server = w.Server.net.GetUID();
            var none = new (int, float)[0];
            w.Send(ann, "crew_up", Up(true, new[] { (Jumps, 50f) }, none, new (string, float)[0], 401), server);
            w.Send(ann, "crew_up", Up(true, new[] { (Jumps, 0f), (999, 0f) }, none, new (string, float)[0]), server);
            w.Send(ann, "crew_up", Up(false, new[] { (Jumps, 10f), (5000, 3f), (999, 4f) }, new[] { (2010, 4f), (1100, 500f), (3999, 2f) },
                new[] { ("$enemy_boar", 2f), ("$item_stone", 7f) }), server);
            string[] saved = w.Saved();
            Assert.Equal(10, World.Total(saved, "Ann", Jumps));
            Assert.Equal(4, World.Total(saved, "Ann", 2010));
            Assert.Equal(2, World.Total(saved, "Ann", Store.CreatureId("$enemy_boar")));
            Assert.Equal(new[] { Jumps, 2010, Store.CreatureId("$enemy_boar") }.OrderBy(i => i),
                saved.Where(l => l.StartsWith("T\tAnn\t")).Select(l => int.Parse(l.Split('\t')[2])).Where(i => i != 1100).OrderBy(i => i));
            Assert.DoesNotContain(saved, l => l.Contains("$item_stone"));
        }
    }

    [Fact]
    public void TheServerCountsOnlineTimeSavesOnceAMinuteAndLoadsItBackOnTheNextStart()
    {
        string saved;
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Advance(16f);
            double online = World.Total(w.Saved(), "Ann", 1100);
            Assert.InRange(online, 50, 70);
            w.Run(ann, "stat Jumps 4");
            w.Advance(40f);
            Assert.Equal(online, World.Total(File.ReadAllLines(w.ServerPath("crewstats-data/stats.tsv")), "Ann", 1100));
            saved = File.ReadAllText(w.ServerPath("crewstats-data/stats.tsv"));
        }
        using (var w = new World(("crewstats-data/stats.tsv", saved)))
        {
            w.Join("Bo");
            Assert.True(World.Total(w.Saved(), "Ann", 1100) >= 50);
        }
        // A file that cannot be read at the start is not saved over.
        using (var w = new World("crewstats-data/stats.tsv", ("crewstats-data/stats.tsv", saved)))
        {
            w.Advance(61f);
            Assert.Equal(saved, File.ReadAllText(w.ServerPath("crewstats-data/stats.tsv")));
        }
    }

    [Fact]
    public void TheBoardShowsTheTenLatestPlayersWithTheirValues()
    {
        string rows = "";
        string today = Store.Day(DateTime.Now);
        for (int i = 1; i <= 11; i++)
            rows += Player("P" + i, DateTime.Now.AddMinutes(i - 20).Ticks) + "T\tP" + i + "\t" + Jumps + "\t" + i + "\nD\tP" + i + "\t" + today + "\t" + Jumps + "\t" + i + "\n";
        using (var w = new World(("crewstats-data/stats.tsv", rows)))
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "click Travel");
            string screen = w.Screen(ann);
            Assert.Contains("P11  |  P10  |  P9  |  P8  |  P7  |  P6  |  P5  |  P4  |  P3  |  P2\n", screen);
            Assert.Contains("Jumps  |  *11*  |  10  |  9  |  8  |  7  |  6  |  5  |  4  |  3  |  2\n", screen);
        }
    }

    [Fact]
    public void ABoardWithoutHistoryOrThatFailsToParseLeavesWhatTheClientShows()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Advance(16f);
            w.Run(ann, "key F7");
            w.Run(ann, "click Bosses");
            Assert.Contains("No boss fight recorded yet", w.Screen(ann));
            var old = new ZPackage(); old.Write((byte)2);
            w.Send(ann, "crew_req", old, w.Server.net.GetUID());
            Assert.Contains("The server needs CrewStats 1.4 or newer", w.Screen(ann));

            w.Run(ann, "click Combat");
            string before = w.Screen(ann);
            Assert.Contains("Ann\n", before);
            var tooMany = new ZPackage(); tooMany.Write((byte)3); tooMany.Write(13);
            w.Send(w.Server, "crew_board", tooMany, w.Uid("Ann"));
            var cut = new ZPackage(); cut.Write((byte)3); cut.Write(1); cut.Write("Zed");
            w.Send(w.Server, "crew_board", cut, w.Uid("Ann"));
            w.Run(ann, "key Down");
            w.Run(ann, "key Up");
            Assert.Equal(before, w.Screen(ann));
        }
    }

    [Fact]
    public void TheBossesAndTripsTabsListTheHistoryAndOpenADetailPage()
    {
        using (var w = new World(
            ("dmgmeter-data/encounters.jsonl", "{\"time\":\"2026-12-12 19:40:00\",\"boss\":\"Eikthyr\",\"killed\":true,\"seconds\":95,\"dealt\":520,\"players\":[{\"name\":\"Ann\",\"dealt\":340,\"weapon\":\"AxeFlint\"},{\"name\":\"Bo\",\"dealt\":180}]}\n"),
            ("dmgmeter-data/expeditions.jsonl", "{\"time\":\"2026-12-13 18:00:00\",\"title\":\"Swamp crypts\",\"seconds\":3900,\"kills\":42,\"dealt\":6100,\"mobs\":\"Draugr x18\"}\n"),
            ("dmgmeter-data/sessions.jsonl", "{\"time\":\"2026-12-14 21:00:00\",\"title\":\"BlackForest\",\"seconds\":420,\"kills\":9,\"dealt\":1300}\n"),
            ("dmgmeter-data/records.tsv", "Eikthyr\t0\tAnn\t48\t2026-12-12\n")))
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "click Bosses");
            string list = w.Screen(ann);
            Assert.Contains("12.12. 19:40  |  *Eikthyr*  |  killed in 1:35    dealt 520", list);
            Assert.Contains("Eikthyr  |  Ann  |  48   12.12. 00:00", list);
            w.Run(ann, "click Eikthyr");
            string detail = w.Screen(ann);
            Assert.Contains("< Back to the list", detail);
            Assert.Contains("Ann  |  *340*  |  65%  |  -  |  -  |  0  |  0  |  0  |  0  |  Axe Flint", detail);
            w.Run(ann, "click Trips");
            string trips = w.Screen(ann);
            Assert.True(trips.IndexOf("Fight in Black Forest") < trips.IndexOf("*Expedition - Swamp crypts*"));
        }
    }
}
