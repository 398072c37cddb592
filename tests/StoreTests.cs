/*
 * The rules of the server's store: how reports accrue, offline returns, creature ids, limits,
 * streaks, deaths, boss fights, periods, and the tab-separated file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CrewStats;
using Xunit;

/// <summary>
/// Checks Store directly, with no server. Each test builds a fresh Store, feeds it reports,
/// increments, deaths and boss kills at instants offset from a fixed clock, and then reads its
/// public collections. A report's dictionary holds running values, and a rise between reports is
/// what accrues, so the first report only sets the baseline. The last test writes the tab-separated
/// file with Save and reads it into a second Store with Load, so it also checks that the two
/// methods agree on the format.
/// </summary>
public class StoreTests
{
    static readonly DateTime T0 = new DateTime(2026, 12, 14, 20, 0, 0);

    /// <summary>
    /// Later pairs with the same id overwrite earlier ones, and an empty call gives an empty map,
    /// which a report treats as a baseline with no stats.
    /// </summary>
    static Dictionary<int, float> Abs(params (int id, float v)[] values)
    {
        var d = new Dictionary<int, float>();
        foreach (var x in values) d[x.id] = x.v;
        return d;
    }

    [Fact]
    public void AFirstReportIsABaselineAndLaterRisesAccrue()
    {
        var s = new Store();
        s.Report("Ann", Abs((1, 10), (2, 5)), Abs((2010, 3)), true, T0);
        PlayerData d = s.players["Ann"];
        Assert.True(d.hasBase);
        Assert.False(d.total.ContainsKey(1));
        Assert.Equal(3, d.total[2010]);   // direct increments apply to the baseline too

        Dictionary<int, double> deltas;
        // Stat 1 rises from 10 to 13, so it adds 3. Stat 2 falls from 5 to 4, and stat 7 appears
        // for the first time, so both return no delta.
        s.Report("Ann", Abs((1, 13), (2, 4), (7, 50)), null, false, T0.AddMinutes(1), out deltas);
        Assert.Equal(3, d.total[1]);
        Assert.Equal(3, d.daily[Store.Day(T0)][1]);
        Assert.Equal(new Dictionary<int, double> { { 1, 3 } }, deltas);
        // A fall and a first-seen stat only set where counting resumes.
        s.Report("Ann", Abs((1, 14), (2, 6), (7, 52)), null, false, T0.AddMinutes(2));
        // Each stat counts from the value it last reported: 13 to 14 adds 1 to stat 1, 4 to 6 adds
        // 2 to stat 2, 50 to 52 adds 2 to stat 7, and the direct 3 on 2010 is untouched.
        Assert.Equal(new Dictionary<int, double> { { 2010, 3 }, { 1, 4 }, { 2, 2 }, { 7, 2 } }, d.total);
    }

    [Fact]
    public void ALoginAfterThreeMinutesKeepsTheRiseAsOfflineProgress()
    {
        var s = new Store();
        s.Report("Ann", Abs((1, 10)), null, true, T0);
        // This login comes only two minutes after the last report, so the rise from 10 to 12 goes
        // into total[1] as normal.
        Assert.Empty(s.Report("Ann", Abs((1, 12)), null, true, T0.AddMinutes(2)));   // too soon: normal accrual
        int boar = Store.CreatureId("$enemy_boar");
        // This login comes four minutes after the previous report, so the rise from 12 to 20 is
        // returned and stored as offline progress. The boar, a creature seen for the first time,
        // is returned with its full 2.
        Dictionary<int, double> back = s.Report("Ann", Abs((1, 20), (boar, 2)), null, true, T0.AddMinutes(6));
        Assert.Equal(new Dictionary<int, double> { { 1, 8 }, { boar, 2 } }, back);
        PlayerData d = s.players["Ann"];
        Assert.Equal(2, d.total[1]);
        Assert.Equal(8, d.offline[1]);
        s.Report("Ann", Abs((1, 21)), null, false, T0.AddMinutes(7));
        Assert.Equal(3, d.total[1]);
    }

    [Fact]
    public void CreatureIdsFallInTheirRangeAndCountFromZeroWhenFirstSeen()
    {
        int id = Store.CreatureId("$enemy_troll");
        Assert.True(Store.IsCreature(id));
        Assert.True(id > 0);
        Assert.Equal(id, Store.CreatureId("$enemy_troll"));
        // An id counts as a creature only inside the creature range; setting the 0x10000000 bit on
        // the base takes it out.
        Assert.False(Store.IsCreature(3010));
        Assert.False(Store.IsCreature(Store.CreatureBase | 0x10000000));

        var s = new Store();
        s.Report("Ann", Abs(), null, true, T0);
        // Unlike the stat 7 in the first test, a creature's first report counts in full from zero.
        s.Report("Ann", Abs((id, 4)), null, false, T0.AddMinutes(1));
        Assert.Equal(4, s.players["Ann"].total[id]);
    }

    [Fact]
    public void IncrementsOutsideZeroToMaxDeltaAreDropped()
    {
        var s = new Store();
        s.AddCustom("Ann", 1100, 5, T0);          // unknown player
        Assert.False(s.players.ContainsKey("Ann"));
        // The direct increments 2e6 and -1 are both dropped, and stat 1's baseline is 0.
        s.Report("Ann", Abs((1, 0)), Abs((2010, 2e6f), (2011, -1)), true, T0);
        // A rise of 2e6 is over the limit, so it adds nothing, but the baseline still moves to
        // 2e6.
        s.Report("Ann", Abs((1, 2e6f)), null, false, T0);
        Assert.Empty(s.players["Ann"].total);
        s.Report("Ann", Abs((1, 2e6f + 5)), null, false, T0);   // counting resumed from the big value
        // 1e6 + 1 is over the limit and is dropped, while 30 is kept.
        s.AddCustom("Ann", 1100, 1e6 + 1, T0);
        s.AddCustom("Ann", 1100, 30, T0);
        Assert.Equal(new Dictionary<int, double> { { 1, 5 }, { 1100, 30 } }, s.players["Ann"].total);
    }

    [Fact]
    public void TheLifeStreakCountsKillsUntilADeathAndKeepsItsBest()
    {
        // KillsId and DeathsId pick which reported stats drive the streak.
        var s = new Store { KillsId = 1, DeathsId = 2 };
        s.Report("Ann", Abs((1, 0), (2, 0)), null, true, T0);
        s.Report("Ann", Abs((1, 4), (2, 0)), null, false, T0);
        // Two more kills and a death arrive in the same report, so the kills close the life at 6
        // and the streak resets to 0.
        s.Report("Ann", Abs((1, 6), (2, 1)), null, false, T0);
        PlayerData d = s.players["Ann"];
        Assert.Equal(0, d.lifeKills);
        Assert.Equal(6, d.bestLife);
        s.Report("Ann", Abs((1, 9), (2, 1)), null, false, T0);
        Assert.Equal(3, d.lifeKills);
        Assert.Equal(6, d.bestLife);
    }

    [Fact]
    public void DeathsAreKeptNewestFirstAndTallyKillersOfKnownPlayers()
    {
        var s = new Store();
        // Ann is created first so that her killers are tallied; AddDeath leaves Bo uncreated.
        s.Get("Ann");
        // i % 3 == 0 holds for 14 of the 42 values (0, 3, ... 39), so trolls get 14 and wolves get
        // 28.
        for (int i = 0; i < 42; i++) s.AddDeath("Ann", i % 3 == 0 ? "$enemy_troll" : "$enemy_wolf", 8, T0.AddMinutes(i));
        s.AddDeath("Bo", "$enemy_troll", 2, T0.AddHours(1));
        s.AddDeath("Ann", "\t", 2, T0.AddHours(2));
        // There are 44 deaths in all, newest first, cut to 40. Index 0 is the tab-killer death at
        // +2h and index 39 is i = 4, so i = 0 to 3 are dropped. The tab killer adds no third entry
        // to Ann's killers.
        Assert.Equal(40, s.deaths.Count);
        Assert.Equal("Ann", s.deaths[0].player);
        Assert.Equal(T0.AddMinutes(4).Ticks, s.deaths[39].ticks);
        Assert.False(s.players.ContainsKey("Bo"));
        int n;
        Assert.Equal("$enemy_wolf", s.Nemesis(s.players["Ann"], out n));
        Assert.Equal(28, n);
        Assert.Equal(2, s.players["Ann"].killers.Count);
    }

    [Fact]
    public void ABossReportedWithinTenMinutesJoinsTheSameFight()
    {
        var s = new Store();
        s.AddBoss("$enemy_eikthyr", "Ann", T0);
        s.AddBoss("$enemy_eikthyr", "Bo", T0.AddMinutes(4));
        s.AddBoss("$enemy_eikthyr", "Ann", T0.AddMinutes(5));
        s.AddBoss("$enemy_gdking", "Ann", T0.AddMinutes(6));
        // Ann's second report at +5 does not repeat her in the first fight. The list is newest
        // first, so bosses[2] is that first fight.
        s.AddBoss("$enemy_eikthyr", "Cy", T0.AddMinutes(12));
        Assert.Equal(new[] { "$enemy_eikthyr", "$enemy_gdking", "$enemy_eikthyr" }, s.bosses.ConvertAll(b => b.boss));
        Assert.Equal(new[] { "Ann", "Bo" }, s.bosses[2].players);
        for (int i = 0; i < 40; i++) s.AddBoss("$enemy_eikthyr", "Ann", T0.AddHours(i + 1));
        Assert.Equal(Store.MaxBosses, s.bosses.Count);
    }

    [Fact]
    public void ValueReadsTodayTheLastSevenDaysOrAllTime()
    {
        var s = new Store();
        s.Report("Ann", Abs(), null, true, T0);
        // Writes 10 for today, 16 for six days ago and 17 for seven days ago. Period 0 reads 10,
        // period 1 reads 10 + 16 = 26 (seven days ago falls outside), and period 2 reads all
        // three, 43.
        foreach (int daysAgo in new[] { 0, 6, 7 }) s.AddCustom("Ann", 1100, 10 + daysAgo, T0.AddDays(-daysAgo));
        PlayerData d = s.players["Ann"];
        Assert.Equal(10, s.Value(d, 1100, 0, T0));
        Assert.Equal(26, s.Value(d, 1100, 1, T0));
        Assert.Equal(43, s.Value(d, 1100, 2, T0));
    }

    [Fact]
    public void SaveAndLoadKeepEverythingButOldDaysAndSkipBadRows()
    {
        string path = Path.GetTempFileName();
        var s = new Store { KillsId = 1 };
        s.Report("Ann", Abs((1, 0)), null, true, T0);
        s.Report("Ann", Abs((1, 5)), null, false, T0);
        // A day 61 days back is gone after the save, as the single daily key checks, but its
        // amount stays in the total.
        s.AddCustom("Ann", 1100, 7, T0.AddDays(-61));
        // A login ten minutes later turns the rise from 5 to 9 into offline progress.
        s.Report("Ann", Abs((1, 9)), null, true, T0.AddMinutes(10));
        s.NoteName(Store.CreatureId("$enemy_boar"), "$enemy_boar");
        s.AddDeath("Ann", "$enemy_troll", 8, T0);
        s.AddDeath("Ann", "Fall", 1, T0.AddMinutes(1));
        s.AddBoss("$enemy_eikthyr", "Ann", T0);
        s.AddBoss("$enemy_eikthyr", "Bo", T0);
        s.AddBoss("$enemy_eikthyr", "Bartholomew Longbeard of the Northern Reach", T0);
        s.Save(path, T0);
        // These three rows cannot be read (a non-numeric id, and too few fields), so Load skips
        // them and still loads only Ann.
        File.AppendAllText(path, "T\tAnn\tx\t1\nD\tAnn\nX\t1\tAnn\n");

        var l = new Store();
        l.Load(path);
        PlayerData a = s.players["Ann"], b = l.players["Ann"];
        Assert.Equal(a.total, b.total);
        Assert.Equal(a.last, b.last);
        Assert.Equal(a.offline, b.offline);
        Assert.Equal(a.killers, b.killers);
        Assert.Equal(new[] { Store.Day(T0) }, b.daily.Keys);
        Assert.Equal(a.lastSeen, b.lastSeen);
        Assert.Equal(5, b.bestLife);
        Assert.Equal(s.names, l.names);
        // Deaths come back newest first, and the fight keeps its player order and the long name in
        // full.
        Assert.Equal(new[] { "Fall", "$enemy_troll" }, l.deaths.ConvertAll(x => x.killer));
        Assert.Equal(new[] { "Ann", "Bo", "Bartholomew Longbeard of the Northern Reach" }, l.bosses[0].players);
        Assert.Single(l.players);
        File.Delete(path);
    }
}
