/*
 * Keeps per-player statistics in memory and saves them to a tab-separated text file. Callers push
 * each player's absolute counter values through Report, which turns the rise over the last seen
 * value into increments on an all-time total and a per-day bucket. Direct increments arrive
 * through the adds map or AddCustom. Death and boss-fight records are kept in capped, newest-first
 * lists. Value reads a stat back for today, the last seven days or all time. Save writes every
 * dictionary as tagged rows, and Load merges those rows back into the same structures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CrewStats
{
    // Per-player counters, keyed by stat id.
    internal sealed class PlayerData
    {
        /// <summary>
        /// Last absolute value reported per stat id; only the next report's increase over it
        /// accrues.
        /// </summary>
        public readonly Dictionary<int, float> last = new Dictionary<int, float>();
        /// <summary>
        /// All-time sum of accrued increments per stat id.
        /// </summary>
        public readonly Dictionary<int, double> total = new Dictionary<int, double>();
        /// <summary>
        /// Per-day sums keyed first by the yyyy-MM-dd string from Day, then by stat id; Value reads
        /// these for today and the last seven days.
        /// </summary>
        public readonly Dictionary<string, Dictionary<int, double>> daily = new Dictionary<string, Dictionary<int, double>>();
        /// <summary>
        /// Increases found on a login after an absence of at least ContinueWindow. They are kept
        /// here and never enter total or daily.
        /// </summary>
        public readonly Dictionary<int, double> offline = new Dictionary<int, double>();
        // Who has killed this player, and how often.
        public readonly Dictionary<string, int> killers = new Dictionary<string, int>();
        // Kills since the player last died, and the best such run.
        public double lifeKills;
        public double bestLife;
        /// <summary>
        /// False until the first Report for the player, which only records a baseline; AddCustom
        /// ignores players without one.
        /// </summary>
        public bool hasBase;
        /// <summary>
        /// Time of the latest Report; the gap between it and the next login decides whether that
        /// login counts as a return from absence.
        /// </summary>
        public DateTime lastSeen;
    }

    internal sealed class DeathRec
    {
        /// <summary>
        /// DateTime.Ticks of the time passed to AddDeath.
        /// </summary>
        public long ticks;
        public string player, killer;
        public int biome;
    }

    internal sealed class BossRec
    {
        public long ticks;
        public string boss;
        public List<string> players = new List<string>();
    }

    /// <summary>
    /// Stat ids are ints. Ids whose bits 28 to 30 match CreatureBase are creature stats, which get
    /// special first-seen handling in Report.
    /// </summary>
    internal sealed class Store
    {
        public readonly Dictionary<string, PlayerData> players = new Dictionary<string, PlayerData>();
        public readonly Dictionary<int, string> names = new Dictionary<int, string>(); // stat id -> display name

        /// <summary>
        /// A login counts as a return from absence when at least this long has passed since the
        /// player's last report.
        /// </summary>
        public static readonly TimeSpan ContinueWindow = TimeSpan.FromMinutes(3);

        // Newest first.
        public readonly List<DeathRec> deaths = new List<DeathRec>();
        public int KillsId = -1, DeathsId = -1;   // stat ids the life-kill streak tracks (-1: none)

        // Newest first, like deaths.
        public readonly List<BossRec> bosses = new List<BossRec>();

        /// <summary>
        /// Largest single increment accepted by normal reports, the adds map and AddCustom; a
        /// larger value is discarded, not clamped.
        /// </summary>
        public const double MaxDelta = 1e6;
        public const int KeepDays = 60;                 // daily buckets older than this are dropped on save
        public const int MaxNames = 600;                 // growth guard for the id->name cache
        public const int MaxDeaths = 40;
        public const int MaxKillers = 60;               // distinct killer names tallied per player
        public const int MaxBosses = 30;               // past this, the oldest record is dropped
        public const int CreatureBase = 1 << 29;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The fixed-width year-month-day form sorts as text in the same order as the dates, and
        /// Save relies on this for its cutoff.
        /// </summary>
        public static string Day(DateTime t) { return t.ToString("yyyy-MM-dd", Inv); }

        /// <summary>
        /// The mask keeps bits 28 to 30 and CreatureBase sets only bit 29, so only ids with the
        /// pattern 010 there match, as every CreatureId result does.
        /// </summary>
        public static bool IsCreature(int id) { return (id & 0x70000000) == CreatureBase; }

        // FNV-1a over the token, folded into the creature id range.
        public static int CreatureId(string token)
        {
            uint h = 2166136261u;
            foreach (var c in token ?? "") { h ^= c; h *= 16777619u; }
            // Masking to 28 bits and OR-ing in CreatureBase puts the hash in the range IsCreature
            // accepts, with the sign bit always clear.
            return CreatureBase | (int)(h & 0x0FFFFFFFu);
        }

        public PlayerData Get(string name)
        {
            PlayerData d;
            // Creates an empty record on first use, so any name passed here becomes a stored
            // player that Save will write.
            if (!players.TryGetValue(name, out d)) { d = new PlayerData(); players[name] = d; }
            return d;
        }

        // Capped and first-wins.
        public void NoteName(int id, string token)
        {
            // Makes no change once 600 names are held, when the id already has a name, or for a
            // null or empty token.
            if (names.Count >= MaxNames || names.ContainsKey(id) || string.IsNullOrEmpty(token)) return;
            names[id] = Clean(token);
        }

        void Add(PlayerData d, int id, double v, DateTime now)
        {
            // A missing key reads as 0, so the first increment just creates the entry; today's
            // bucket below follows the same pattern.
            double cur; d.total.TryGetValue(id, out cur);
            d.total[id] = cur + v;
            // The bucket comes from the caller's time, so the day boundary follows whatever clock
            // supplies now.
            string day = Day(now);
            Dictionary<int, double> m;
            if (!d.daily.TryGetValue(day, out m)) { m = new Dictionary<int, double>(); d.daily[day] = m; }
            double dcur; m.TryGetValue(id, out dcur);
            m[id] = dcur + v;
        }

        public void AddCustom(string name, int id, double v, DateTime now)
        {
            PlayerData d;
            // Acts only for a player already known and baselined, and only for increments in (0,
            // MaxDelta]. Everything else is dropped silently.
            if (!players.TryGetValue(name, out d) || !d.hasBase || v <= 0 || v > MaxDelta) return;
            Add(d, id, v, now);
        }

        public Dictionary<int, double> Report(string name, Dictionary<int, float> abs, Dictionary<int, float> adds, bool login, DateTime now)
        {
            Dictionary<int, double> deltas;
            // Same as the full overload, but the per-stat increments are discarded.
            return Report(name, abs, adds, login, now, out deltas);
        }

        /// <summary>
        /// Returns the offline increases from a return after absence, and an empty map otherwise;
        /// deltas gets the increments accrued by a normal report. Example: last kills 10, reported
        /// 13, so 3 goes to total and today's bucket and deltas holds 3. A later report of 2 adds
        /// nothing but sets last to 2, so counting resumes from there.
        /// </summary>
        public Dictionary<int, double> Report(string name, Dictionary<int, float> abs, Dictionary<int, float> adds, bool login, DateTime now, out Dictionary<int, double> deltas)
        {
            var d = Get(name);
            // The previous time is read before lastSeen is overwritten, because the absence test
            // compares against it.
            var prev = d.lastSeen;
            d.lastSeen = now;
            var returns = new Dictionary<int, double>();
            deltas = new Dictionary<int, double>();

            // A login after a long absence: what changed meanwhile is kept apart as offline progress.
            bool away = login && d.hasBase && now - prev >= ContinueWindow;

            // Exactly one of the three branches runs: baseline, absence, or normal accrual.
            if (!d.hasBase)
            {
                // First push we ever see for this player: baseline silently.
                // Only stats changed since then accrue.
                foreach (var kv in abs) d.last[kv.Key] = kv.Value;
                d.hasBase = true;
            }
            else if (away)
            {
                // Increases go only to offline and the returned map. last is still advanced, so
                // the next normal report starts from these values.
                foreach (var kv in abs)
                {
                    float prevVal; bool has = d.last.TryGetValue(kv.Key, out prevVal);
                    if (!has && IsCreature(kv.Key)) { has = true; prevVal = 0f; }
                    double dv = kv.Value - prevVal;
                    if (has && dv > 0)
                    {
                        returns[kv.Key] = dv;
                        double cur; d.offline.TryGetValue(kv.Key, out cur); d.offline[kv.Key] = cur + dv;
                    }
                    d.last[kv.Key] = kv.Value;
                }
            }
            else
            {
                foreach (var kv in abs)
                {
                    float prevVal; bool has = d.last.TryGetValue(kv.Key, out prevVal);
                    // A creature stat first seen in a report counts from 0.
                    if (!has && IsCreature(kv.Key)) { has = true; prevVal = 0f; }
                    double dv = kv.Value - prevVal;
                    // Decreases and unknown non-creature ids add nothing but still overwrite last,
                    // which rebaselines that stat.
                    if (has && dv > 0 && dv <= MaxDelta) { Add(d, kv.Key, dv, now); deltas[kv.Key] = dv; }
                    d.last[kv.Key] = kv.Value;
                }
                // Life-kill streak: kills add to it, a death resets it, best keeps the high-water mark.
                double dd;
                if (KillsId >= 0 && deltas.TryGetValue(KillsId, out dd)) d.lifeKills += dd;
                // Best is updated before the death check, so kills reported together with a death
                // still count towards it. Example: streak 4, then a report with 2 kills and 1
                // death: best becomes 6 and the streak resets to 0.
                if (d.lifeKills > d.bestLife) d.bestLife = d.lifeKills;
                if (DeathsId >= 0 && deltas.TryGetValue(DeathsId, out dd) && dd > 0) d.lifeKills = 0;
            }

            // Direct increments apply in every branch, including the first baseline report, and
            // each must lie in (0, MaxDelta].
            if (adds != null) foreach (var kv in adds)
            {
                if (kv.Value > 0 && kv.Value <= MaxDelta) Add(d, kv.Key, kv.Value, now);
            }

            return returns;
        }

        public void AddDeath(string player, string killer, int biome, DateTime now)
        {
            var rec = new DeathRec { ticks = now.Ticks, player = Clean(player), killer = Clean(killer), biome = biome };
            // Newest goes to index 0, so the entries past MaxDeaths are the oldest and are cut.
            deaths.Insert(0, rec);
            if (deaths.Count > MaxDeaths) deaths.RemoveRange(MaxDeaths, deaths.Count - MaxDeaths);
            PlayerData d;
            // Only a non-empty cleaned killer is tallied, and only for a player already present in
            // players.
            if (rec.killer.Length > 0 && players.TryGetValue(rec.player, out d))
            {
                // A new killer name is added only while fewer than MaxKillers names are held; names
                // already present keep counting.
                if (d.killers.Count < MaxKillers || d.killers.ContainsKey(rec.killer))
                {
                    int c; d.killers.TryGetValue(rec.killer, out c); d.killers[rec.killer] = c + 1;
                }
            }
        }

        // The same boss reported again within ten minutes is one fight; the reporter joins it.
        public void AddBoss(string boss, string player, DateTime now)
        {
            player = Clean(player); boss = Clean(boss);
            // Any record for the same boss within ten minutes, before or after, absorbs this
            // report. Example: reports at 0 and 4 minutes form one fight with both players. A
            // report at 12 minutes is more than ten from the first and starts a new record.
            foreach (var rec in bosses)
                if (rec.boss == boss)
                {
                    if (Math.Abs(now.Ticks - rec.ticks) < TimeSpan.FromMinutes(10).Ticks)
                    {
                        // A reporter already listed is not added twice.
                        if (!rec.players.Contains(player)) rec.players.Add(player);
                        return;
                    }
                }
            bosses.Insert(0, new BossRec { ticks = now.Ticks, boss = boss, players = { player } });
            if (bosses.Count > MaxBosses) bosses.RemoveRange(MaxBosses, bosses.Count - MaxBosses);
        }

        // Who has killed this player most, and how often.
        public string Nemesis(PlayerData d, out int count)
        {
            string who = "";
            count = 0;
            // The comparison is strictly greater, so on a tie the first entry in dictionary
            // enumeration wins; with no killers the result is an empty name and count 0.
            foreach (var kv in d.killers) if (kv.Value > count) { count = kv.Value; who = kv.Key; }
            return who;
        }

        // period: 0 today, 1 last seven days, 2 all time.
        public double Value(PlayerData d, int id, int period, DateTime now)
        {
            double v;
            // All time reads the running total instead of summing buckets, so it includes days
            // whose buckets were not saved.
            if (period == 2) { d.total.TryGetValue(id, out v); return v; }
            int days = period == 0 ? 1 : 7;
            double sum = 0;
            // Walks back from now: i = 0 is today and i = 6 is six days ago, so period 1 covers
            // seven calendar days including today.
            for (int i = 0; i < days; i++)
            {
                Dictionary<int, double> m;
                double x;
                if (d.daily.TryGetValue(Day(now.AddDays(-i)), out m) && m.TryGetValue(id, out x)) sum += x;
            }
            return sum;
        }

        public void Save(string path, DateTime now)
        {
            var sb = new StringBuilder();
            // Buckets whose key sorts before this string are left out of the file, so a later Load
            // no longer has them.
            string cutoff = Day(now.AddDays(-KeepDays));
            foreach (var kv in players)
            {
                string pn = Clean(kv.Key);
                var d = kv.Value;
                // Each row is a one-letter tag followed by tab-separated fields. Numbers use
                // invariant culture and the round-trip format, so Load parses back the same value.
                sb.Append("P\t").Append(pn).Append('\t').Append(d.lastSeen.Ticks).Append('\t').Append(d.hasBase ? 1 : 0)
                  .Append('\t').Append(d.lifeKills.ToString("R", Inv)).Append('\t').Append(d.bestLife.ToString("R", Inv)).Append('\n');
                foreach (var e in d.last) sb.Append("L\t").Append(pn).Append('\t').Append(e.Key).Append('\t').Append(e.Value.ToString("R", Inv)).Append('\n');
                foreach (var e in d.total) sb.Append("T\t").Append(pn).Append('\t').Append(e.Key).Append('\t').Append(e.Value.ToString("R", Inv)).Append('\n');
                foreach (var e in d.offline) sb.Append("O\t").Append(pn).Append('\t').Append(e.Key).Append('\t').Append(e.Value.ToString("R", Inv)).Append('\n');
                foreach (var e in d.killers) sb.Append("K\t").Append(pn).Append('\t').Append(Clean(e.Key)).Append('\t').Append(e.Value).Append('\n');
                foreach (var day in d.daily)
                {
                    if (string.CompareOrdinal(day.Key, cutoff) < 0) continue;
                    foreach (var e in day.Value) sb.Append("D\t").Append(pn).Append('\t').Append(day.Key).Append('\t').Append(e.Key).Append('\t').Append(e.Value.ToString("R", Inv)).Append('\n');
                }
            }
            foreach (var e in names) sb.Append("N\t").Append(e.Key).Append('\t').Append(Clean(e.Value)).Append('\n');
            // Newest first in the file matches the lists themselves.
            foreach (var rec in deaths) sb.Append("X\t").Append(rec.ticks).Append('\t').Append(Clean(rec.player)).Append('\t').Append(Clean(rec.killer)).Append('\t').Append(rec.biome).Append('\n');
            foreach (var rec in bosses) sb.Append("B\t").Append(rec.ticks).Append('\t').Append(Clean(rec.boss)).Append('\t').Append(String.Join(",", rec.players.ConvertAll(Clean).ToArray())).Append('\n');
            // The full text goes to a side file first and is then copied over the target. If
            // writing the text throws, the target is left untouched.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            File.Copy(tmp, path, true);
        }

        /// <summary>
        /// Merges into the current state: players, names and their dictionaries are overwritten key
        /// by key and never cleared, while the death and boss lists are replaced. A missing file
        /// changes nothing.
        /// </summary>
        public void Load(string path)
        {
            if (!File.Exists(path)) return;
            var loadedDeaths = new List<DeathRec>();
            var loadedBosses = new List<BossRec>();
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                // Every row type needs at least a tag and two fields, so shorter rows are skipped.
                if (f.Length < 3) continue;
                try
                {
                    switch (f[0])
                    {
                        case "N": names[int.Parse(f[1], Inv)] = f[2]; break;
                        case "X":
                            if (f.Length < 5) break;
                            loadedDeaths.Add(new DeathRec { ticks = long.Parse(f[1], Inv), player = f[2], killer = f[3], biome = int.Parse(f[4], Inv) });
                            break;
                        case "B":
                            var brec = new BossRec { ticks = long.Parse(f[1], Inv), boss = f[2] };
                            if (f.Length >= 4) foreach (var pn in f[3].Split(',')) if (pn.Length > 0) brec.players.Add(pn);
                            loadedBosses.Add(brec);
                            break;
                        default:
                            // Every other row starts with the player name, which Get creates if
                            // needed.
                            var d = Get(f[1]);
                            // A P row with four or five fields sets only lastSeen and hasBase and
                            // leaves the streak values as they were.
                            if (f[0] == "P" && f.Length >= 4) { d.lastSeen = new DateTime(long.Parse(f[2], Inv)); d.hasBase = f[3] == "1"; if (f.Length >= 6) { d.lifeKills = double.Parse(f[4], Inv); d.bestLife = double.Parse(f[5], Inv); } }
                            else if (f[0] == "L") d.last[int.Parse(f[2], Inv)] = float.Parse(f[3], Inv);
                            else if (f[0] == "T") d.total[int.Parse(f[2], Inv)] = double.Parse(f[3], Inv);
                            else if (f[0] == "O") d.offline[int.Parse(f[2], Inv)] = double.Parse(f[3], Inv);
                            else if (f[0] == "K" && f.Length >= 4) d.killers[f[2]] = int.Parse(f[3], Inv);
                            else if (f[0] == "D" && f.Length >= 5)
                            {
                                Dictionary<int, double> m;
                                if (!d.daily.TryGetValue(f[2], out m)) { m = new Dictionary<int, double>(); d.daily[f[2]] = m; }
                                // A later row for the same day and id overwrites the earlier one.
                                m[int.Parse(f[3], Inv)] = double.Parse(f[4], Inv);
                            }
                            break;
                    }
                }
                catch (Exception) { /* corrupted row: skip it, keep the rest */ }
            }
            // The lists are replaced only after all rows are read, in file order, which keeps
            // newest first.
            deaths.Clear();
            deaths.AddRange(loadedDeaths);
            bosses.Clear();
            bosses.AddRange(loadedBosses);
        }

        // Drops control characters and caps the length so a value cannot break the tab-separated file.
        private static string Clean(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s ?? "")
            {
                if (c >= ' ' && c != (char)127)
                {
                    sb.Append(c);
                    // The cap counts kept characters, so at most 48 remain, and the trim
                    // afterwards may shorten the result further.
                    if (sb.Length >= 48) break;
                }
            }
            return sb.ToString().Trim();
        }
    }
}
