/*
 * The crew window on a client of the stand-in host: opening and closing, its controls and its
 * pages, read from the texts that Render made.
 */
using System;
using BepInEx.Configuration;
using CrewStats;
using UnityEngine;
using Xunit;

/// <summary>
/// Drives the crew window on one or more clients through World, and checks behaviour only from the
/// text that Screen returns. Each test joins players, sends input lines such as keys, clicks,
/// wheel, typing and drags through World.Run, and then checks headings, bold markers and row
/// counters in the rendered text. The server's data comes from files written before it starts,
/// either the stats table or a fight log, so the pages show known rows. Waiting is done with
/// Advance, because reports, saves and reloads follow the test's clock.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// Screen returns this text when no window is drawn.
    /// </summary>
    const string Closed = "(nothing on screen)";

    /// <summary>
    /// One JSON line for a killed fight. All fields are fixed except the time and the boss, so
    /// fights differ only in those two.
    /// </summary>
    static string Fight(string time, string boss) { return "{\"time\":\"" + time + "\",\"boss\":\"" + boss + "\",\"killed\":true,\"seconds\":60,\"dealt\":10,\"players\":[{\"name\":\"Ann\",\"dealt\":10}]}\n"; }

    /// <summary>
    /// Binding the same section and key returns the plugin's existing entry, so this reads the
    /// position that the window stored.
    /// </summary>
    static Vector2 Position(Host side) { return side.plugin.Config.Bind("Window", "Position", Vector2.one, "").Value; }

    [Fact]
    public void TheKeyTheCommandAndTheInventoryButtonToggleTheWindowWhichBlocksInput()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Advance(16f);     // past the first report, so the next one carries the rolls
            w.Run(ann, "key F7");
            Assert.StartsWith("*Crew stats*", w.Screen(ann));
            // Enter restores Ann's side's objects, so the static InventoryGui reflects her client.
            ann.Enter();
            Assert.True(InventoryGui.IsVisible());
            w.Run(ann, "dodge");    // the character takes no keys while the window shows
            w.Run(ann, "key F7");
            Assert.Equal(Closed, w.Screen(ann));
            ann.Enter();
            Assert.False(InventoryGui.IsVisible());
            w.Advance(1f);
            w.Run(ann, "dodge");
            // Only the dodge made after closing reaches the saved total. Saved waits 61 s so that
            // the server has written the file.
            Assert.Equal(1, World.Total(w.Saved(), "Ann", Plugin.IdRolls));

            w.Run(ann, "console crew");
            Assert.StartsWith("*Crew stats*", w.Screen(ann));
            w.Run(ann, "click X");
            Assert.Equal(Closed, w.Screen(ann));
            // The window opens with the inventory, which it needs, so the inventory is opened
            // first for its button to be clicked.
            w.Run(ann, "inventory");
            w.Run(ann, "click CrewStatsButton");
            Assert.StartsWith("*Crew stats*", w.Screen(ann));
        }
    }

    [Fact]
    public void ClosingTheInventoryClosesTheWindowAndABlockingScreenOnlyHidesIt()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Advance(1f);
            // The map hides the window, and closing the map shows it again.
            w.Run(ann, "map");
            Assert.Equal(Closed, w.Screen(ann));
            w.Run(ann, "map");
            Assert.StartsWith("*Crew stats*", w.Screen(ann));
            // Closing the inventory closes the window after a frame, and reopening the inventory
            // does not bring the window back.
            w.Run(ann, "inventory");
            w.Advance(1f);
            Assert.Equal(Closed, w.Screen(ann));
            w.Run(ann, "inventory");
            Assert.Equal(Closed, w.Screen(ann));
        }
    }

    [Fact]
    public void TabsAndPeriodsChangeByClickAndByArrowKeys()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "click Gathering");
            Assert.Contains("|  *Gathering*  |", w.Screen(ann));
            // Left twice from Gathering reaches Awards, and Right from there returns to Combat, so
            // the tabs wrap with Combat first and Awards last.
            w.Run(ann, "key Left");
            w.Run(ann, "key Left");
            Assert.Contains("|  *Awards*", w.Screen(ann));
            w.Run(ann, "key Right");
            Assert.StartsWith("*Combat*", w.Screen(ann).Split('\n')[1]);
            w.Run(ann, "click All time");
            Assert.Contains("|  *All time*  |", w.Screen(ann));
            // The periods wrap the same way: Down from All time gives Today.
            w.Run(ann, "key Down");
            Assert.Contains("|  *Today*  |", w.Screen(ann));
            w.Run(ann, "key Up");
            Assert.Contains("|  *All time*  |", w.Screen(ann));
        }
    }

    [Fact]
    public void TheWheelScrollsLongTablesAndTheSearchFiltersRows()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            // 17 rows with 15 shown. One notch down reaches the end, rows 3 to 17, and one notch
            // up returns to the top.
            Assert.Contains("1-15 of 17", w.Screen(ann));
            w.Run(ann, "wheel -1");
            Assert.Contains("3-17 of 17", w.Screen(ann));
            w.Run(ann, "wheel 1");
            Assert.Contains("1-15 of 17", w.Screen(ann));
            w.Run(ann, "click Ore & more");
            // "Core wood" matches because the search finds "ore" inside a name; "Stone" does not
            // contain it.
            w.Run(ann, "type ore");
            string screen = w.Screen(ann);
            Assert.DoesNotContain("Stone", screen);
            Assert.Contains("Core wood", screen);
            w.Run(ann, "type zz");
            Assert.Contains("Nothing matches.", w.Screen(ann));
        }
    }

    [Fact]
    public void AShrinkingSearchClampsTheScroll()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "click Ore & more");
            for (int i = 0; i < 3; i++) w.Run(ann, "wheel -1");
            // With 24 rows and 15 shown, three notches end at the last possible start, row 10.
            Assert.Contains("10-24 of 24", w.Screen(ann));
            // The filtered rows fit on one page, so the scroll clamps to the top: Wood shows first
            // and the counter is gone.
            w.Run(ann, "type wood");
            w.Run(ann, "wheel -1");
            string screen = w.Screen(ann);
            Assert.Contains("\nWood\nFine wood\n", screen);
            Assert.DoesNotContain(" of ", screen);
        }
    }

    [Fact]
    public void DraggingMovesTheWindowAndKeepsItsPlaceADoubleClickCentresIt()
    {
        using (var w = new World())
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "drag 100 50");
            // Closing and reopening the window keeps the dragged position, and a double-click
            // resets it to 0,0.
            Assert.Equal((100f, 50f), (Position(ann).x, Position(ann).y));
            w.Run(ann, "key F7");
            w.Run(ann, "key F7");
            Assert.Equal((100f, 50f), (Position(ann).x, Position(ann).y));
            w.Run(ann, "doubleclick");
            Assert.Equal((0f, 0f), (Position(ann).x, Position(ann).y));
        }
    }

    [Fact]
    public void ThePagesShowTablesCreaturesDeathsAndAwards()
    {
        string now = DateTime.Now.Ticks.ToString(), day = Store.Day(DateTime.Now);
        int kills = (int)PlayerStatType.EnemyKills, jumps = (int)PlayerStatType.Jumps, greyling = Store.CreatureId("$enemy_greyling");
        // The server starts from a hand-written stats file holding today's kills, jumps and a
        // greyling count for Ann and Bo, a troll death and killer tally for Bo, and an Eikthyr
        // fight.
        string rows = "P\tAnn\t" + now + "\t1\t7\t7\nP\tBo\t" + (DateTime.Now.Ticks - 1000) + "\t1\t0\t3\n"
            + "T\tAnn\t" + kills + "\t7\nD\tAnn\t" + day + "\t" + kills + "\t7\nD\tBo\t" + day + "\t" + kills + "\t3\n"
            + "D\tAnn\t" + day + "\t" + jumps + "\t5\nD\tBo\t" + day + "\t" + jumps + "\t3\n"
            + "D\tAnn\t" + day + "\t" + greyling + "\t4\nN\t" + greyling + "\t$enemy_greyling\n"
            + "K\tBo\t$enemy_troll\t2\nX\t" + now + "\tBo\t$enemy_troll\t8\nB\t" + now + "\t$enemy_eikthyr\tAnn,Bo\n";
        using (var w = new World(("crewstats-data/stats.tsv", rows)))
        {
            Host cy = w.Join("Cy");
            w.Run(cy, "key F7");
            // Each row shows the leader's value in bold and then the runner-up's value. The
            // greyling has no runner-up, so it shows "-".
            Assert.Contains("\nEnemies killed  |  *7*  |  3\n", w.Screen(cy));
            w.Run(cy, "click Travel");
            Assert.Contains("\nJumps  |  *5*  |  3\n", w.Screen(cy));
            w.Run(cy, "click Creatures");
            Assert.Contains("\nGreyling  |  *4*  |  -\n", w.Screen(cy));
            w.Run(cy, "click Deaths");
            Assert.Contains("  |  Bo  |  Troll  (Black Forest)", w.Screen(cy));
            w.Run(cy, "click Awards");
            string awards = w.Screen(cy);
            Assert.Contains("Slayer - most enemies killed  |  Ann  |  *7*", awards);
            Assert.Contains("Legendary life - most kills without dying (all time)  |  Ann  |  *7*", awards);
            Assert.Contains("  |  Eikthyr  -  Ann, Bo", awards);
            Assert.Contains("Bo  |  Troll  x2", awards);
        }
    }

    [Fact]
    public void AnOpenedFightFallsBackToTheListWhenTheBoardHasFewerFights()
    {
        using (var w = new World(("dmgmeter-data/encounters.jsonl", Fight("2026-12-12 10:00:00", "Eikthyr") + Fight("2026-12-13 10:00:00", "Bonemass"))))
        {
            Host ann = w.Join("Ann");
            w.Run(ann, "key F7");
            w.Run(ann, "click Bosses");
            w.Run(ann, "click Eikthyr");
            Assert.Contains("< Back to the list", w.Screen(ann));
            // The log is rewritten with a single fight. After the wait, the opened fight's place
            // no longer exists, so the page falls back to the list, which shows Moder.
            w.Write("dmgmeter-data/encounters.jsonl", Fight("2026-12-14 10:00:00", "Moder"));
            w.Advance(35f);
            string screen = w.Screen(ann);
            Assert.DoesNotContain("< Back to the list", screen);
            Assert.Contains("*Moder*", screen);
        }
    }
}
