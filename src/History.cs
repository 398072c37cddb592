/*
 * Reads the fight history that the DamageMeter mod saves on the server: boss fights from
 * encounters.jsonl, expeditions and fights at places from expeditions.jsonl and sessions.jsonl,
 * and damage records from records.tsv. Each JSON line is one object keyed by the field names
 * below. A missing file gives an empty list and a line that does not parse is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CrewStats
{
    // One player's share of a fight or trip.
    internal sealed class HPlayer
    {
        public string name, weapon;
        public float dealt, taken, dps, maxHit;
        public int kills, deaths, parries, blocks;
    }

    internal sealed class HFight
    {
        /// <summary>
        /// Date text such as "2026-12-14 20:15:00".
        /// </summary>
        public string time, boss;
        public int stars, seconds;
        public bool killed;
        public float dealt;
        public List<HPlayer> players = new List<HPlayer>();
    }

    internal sealed class HTrip
    {
        // kind "E" is an expedition, "F" a fight at a place, which title names.
        public string kind, time, title, mobs;
        public string bosses = "";
        public int seconds, kills;
        public float dealt;
        public List<HPlayer> players = new List<HPlayer>();
    }

    internal sealed class HRecord
    {
        public string boss, player, date;
        public int stars;
        public float dmg;
    }

    internal static class History
    {
        // The files are appended oldest first, so the newest fights are the last lines.
        public static List<HFight> Fights(string path, int max)
        {
            var list = Lines<HFight>(path);
            list.Reverse();
            return list.Take(max).ToList();
        }

        // Expeditions and fights at places, merged newest first by their time.
        public static List<HTrip> Trips(string expeditionsPath, string sessionsPath, int max)
        {
            var trips = Lines<HTrip>(expeditionsPath);
            foreach (HTrip t in trips) t.kind = "E";
            var fights = Lines<HTrip>(sessionsPath);
            foreach (HTrip t in fights) t.kind = "F";
            trips.AddRange(fights);
            return trips.OrderByDescending(t => t.time ?? "", StringComparer.Ordinal).Take(max).ToList();
        }

        // boss, stars, player, dmg, date; in file order.
        public static List<HRecord> Records(string path, int max)
        {
            var list = new List<HRecord>();
            if (!File.Exists(path)) return list;
            foreach (string line in File.ReadAllLines(path))
            {
                if (list.Count >= max) break;
                string[] f = line.Split('\t');
                int stars; float dmg;
                if (f.Length < 5 || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stars)
                    || !float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out dmg)) continue;
                list.Add(new HRecord { boss = f[0], stars = stars, player = f[2], dmg = dmg, date = f[4] });
            }
            return list;
        }

        static List<T> Lines<T>(string path) where T : class
        {
            var list = new List<T>();
            if (!File.Exists(path)) return list;
            foreach (string line in File.ReadAllLines(path))
            {
                try
                {
                    T item = JsonConvert.DeserializeObject<T>(line);
                    if (item != null) list.Add(item);
                }
                catch (JsonException) { }
            }
            return list;
        }
    }
}
