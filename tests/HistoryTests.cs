/*
 * Reading DamageMeter's files: order, limits, merging, and files that are missing or hold a bad line.
 */
using System.IO;
using System.Linq;
using CrewStats;
using Xunit;

public class HistoryTests
{
    static string File(string text) { string p = Path.GetTempFileName(); System.IO.File.WriteAllText(p, text); return p; }

    static string Fight(string time, string boss) { return "{\"time\":\"" + time + "\",\"boss\":\"" + boss + "\",\"stars\":1,\"killed\":true,\"seconds\":60,\"dealt\":90.5,\"players\":[{\"name\":\"Ann\",\"dealt\":90.5,\"parries\":2,\"weapon\":\"Bow\"}]}\n"; }

    [Fact]
    public void FightsAreReadNewestFirstUpToMaxSkippingBadLines()
    {
        string p = File(Fight("2026-12-12 10:00:00", "Eikthyr") + "{not json\n\n[1,2]\n" + Fight("2026-12-13 10:00:00", "gd_king") + Fight("2026-12-14 10:00:00", "Bonemass"));
        var fights = History.Fights(p, 2);
        Assert.Equal(new[] { "Bonemass", "gd_king" }, fights.Select(f => f.boss));
        HFight f0 = fights[0];
        Assert.Equal(("2026-12-14 10:00:00", 1, true, 60, 90.5f), (f0.time, f0.stars, f0.killed, f0.seconds, f0.dealt));
        Assert.Equal(("Ann", 2, "Bow"), (f0.players[0].name, f0.players[0].parries, f0.players[0].weapon));
        Assert.Empty(History.Fights(p + ".missing", 5));
    }

    [Fact]
    public void TripsMergeExpeditionsAndFightsNewestFirst()
    {
        string e = File("{\"time\":\"2026-12-12 10:00:00\",\"title\":\"Crypts\",\"kills\":4}\n{\"time\":\"2026-12-14 10:00:00\",\"title\":\"North\"}\n");
        string s = File("{\"time\":\"2026-12-13 10:00:00\",\"title\":\"BlackForest\",\"mobs\":\"Troll x1\"}\nbad\n");
        var trips = History.Trips(e, s, 5);
        Assert.Equal(new[] { "E North", "F BlackForest", "E Crypts" }, trips.Select(t => t.kind + " " + t.title));
        Assert.Equal(4, trips[2].kills);
        Assert.Equal(2, History.Trips(e, s, 2).Count);
        Assert.Equal(new[] { "E", "E" }, History.Trips(e, s + ".missing", 5).Select(t => t.kind));
    }

    [Fact]
    public void RecordsAreReadInFileOrderUpToMaxSkippingBadLines()
    {
        string p = File("Eikthyr\t0\tAnn\t48.5\t2026-12-12\ngd_king\tx\tBo\t9\t2026-12-13\nshort\t1\nBonemass\t2\tBo\t120\t2026-12-14\nYagluth\t0\tCy\t5\t2026-12-15\n");
        var recs = History.Records(p, 2);
        Assert.Equal(new[] { "Eikthyr Ann 48.5 0 2026-12-12", "Bonemass Bo 120 2 2026-12-14" },
            recs.Select(r => r.boss + " " + r.player + " " + r.dmg.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + r.stars + " " + r.date));
        Assert.Empty(History.Records(p + ".missing", 5));
    }
}
