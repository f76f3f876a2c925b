using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZendaBex
{
    /// <summary>
    /// The time zones a gateway can be set to, read from the system's time zone data
    /// (zone.tab of the tz database): one ZoneInfo per zone with its country code, region, zone,
    /// Linux zone name (link), standard UTC offset and Windows zone id.
    /// </summary>
    public static class timezoneinfo
    {
        private const string ZONE_TAB = "/usr/share/zoneinfo/zone.tab";

        /// <summary>
        /// All zones, first those a Windows id stands for, then the others; each group first the zones
        /// whose offset stays the same all year, then in the order of zone.tab (by country code). So
        /// for each Windows id and each offset, the first match is the zone the id stands for, and
        /// a +0 host gets a zone at +0 all year. Empty when the data is missing.
        /// </summary>
        public static readonly List<ZoneInfo> simple_time_zone_map = ReadZoneTab();

        /// <summary>
        /// The Linux zone names, e.g. "Europe/Berlin".
        /// </summary>
        public static List<string> getLinuxTimeZoneNames()
        {
            List<string> names = new List<string>();
            foreach (ZoneInfo zinfo in simple_time_zone_map)
            {
                names.Add(zinfo.link);
            }
            return names;
        }

        private static List<ZoneInfo> ReadZoneTab()
        {
            List<KeyValuePair<int, ZoneInfo>> zones = new List<KeyValuePair<int, ZoneInfo>>();
            int year = DateTime.Now.Year;
            if (!File.Exists(ZONE_TAB))
            {
                return new List<ZoneInfo>();
            }
            foreach (string line in File.ReadAllLines(ZONE_TAB))
            {
                // country code, coordinates, zone name, comment; tab-separated
                if (line.StartsWith("#"))
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                if (fields.Length < 3)
                {
                    continue;
                }
                string link = fields[2];
                TimeZoneInfo tz;
                try
                {
                    tz = TimeZoneInfo.FindSystemTimeZoneById(link);
                }
                catch (Exception)
                {
                    continue;
                }
                int slash = link.IndexOf('/');
                string region = slash < 0 ? link : link.Substring(0, slash);
                string zone = slash < 0 ? link : link.Substring(slash + 1);
                string winid;
                if (!TimeZoneInfo.TryConvertIanaIdToWindowsId(link, out winid))
                {
                    winid = null;
                }
                string iana;
                int rank = winid != null && TimeZoneInfo.TryConvertWindowsIdToIanaId(winid, out iana) && iana == link ? 0 : 2;
                if (tz.GetUtcOffset(new DateTime(year, 1, 1)) != tz.GetUtcOffset(new DateTime(year, 7, 1)))
                {
                    rank++;
                }
                zones.Add(new KeyValuePair<int, ZoneInfo>(rank, new ZoneInfo(fields[0], Offset(tz.BaseUtcOffset), region, zone, link, winid)));
            }
            return zones.OrderBy(z => z.Key).Select(z => z.Value).ToList();
        }

        /// <summary>
        /// The offset in the form Set-OmDateTime builds for its lookup: "+1", "+5:30", "-5", "+0".
        /// </summary>
        private static string Offset(TimeSpan utcOffset)
        {
            string offset = String.Format("{0}:{1}", utcOffset.Hours, utcOffset.Minutes);
            if (!offset.StartsWith("-"))
            {
                offset = "+" + offset;
            }
            if (offset.EndsWith(":0"))
            {
                offset = offset.Substring(0, offset.IndexOf(":"));
            }
            return offset;
        }
    }
}
