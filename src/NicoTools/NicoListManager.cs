/*
 * Turns RSS text into Video objects. Each item's title and id come from its title and link, and
 * its submit date and counts come from the strong tags in its description. ParseRanking merges the
 * feeds saved in one folder without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using IJLib;
using nicorank;

namespace NicoTools
{
    // Reads the RSS of rankings, tag searches and mylists.
    public class NicoListManager
    {
        /// <summary>
        /// TotalPoint reads counts whose key starts with total-, and TermPoint reads the others.
        /// </summary>
        public enum ParseRankingKind { TotalPoint, TermPoint }

        /// <summary>
        /// For &lt;strong class="nico-info-total-view"&gt;1,234&lt;/strong&gt; the groups give the
        /// key total-view and the text 1,234.
        /// </summary>
        private static readonly Regex info_regex_ = new Regex("<strong class=\"nico-info-([a-z-]+)\">([^<]*)</strong>");

        public NicoListManager(MessageOut msgout)
        {
        }

        // Every ranking file in dir, each video once, leaving out videos submitted after date.
        public static List<Video> ParseRanking(string dir, DateTime date, ParseRankingKind kind)
        {
            List<Video> video_list = new List<Video>();
            // Mono maps backslashes in file opens but not in folder listings.
            string[] files = Directory.GetFiles(dir.Replace('\\', '/'));
            // Sorting by ordinal name fixes which file wins: a video found in several files keeps
            // the counts from the first file in that order.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                foreach (Video video in ParseRss(IJFile.Read(file), kind))
                {
                    if (video.submit_date <= date && RankFile.SearchVideo(video_list, video.video_id) < 0)
                    {
                        video_list.Add(video);
                    }
                }
            }
            return video_list;
        }

        // The items of one RSS text, with the total counts or the term's (hourly, daily, weekly, monthly).
        public static List<Video> ParseRss(string rss, ParseRankingKind kind)
        {
            List<Video> video_list = new List<Video>();
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(rss);
            foreach (XmlNode item in xml.SelectNodes("/rss/channel/item"))
            {
                Video video = new Video();
                video.title = item.SelectSingleNode("title").InnerText;
                string link = item.SelectSingleNode("link").InnerText;
                // The id is the text after the last slash, so a link ending in /watch/sm9 gives
                // sm9.
                video.video_id = link.Substring(link.LastIndexOf('/') + 1);
                Dictionary<string, string> info = new Dictionary<string, string>();
                foreach (Match match in info_regex_.Matches(item.SelectSingleNode("description").InnerText))
                {
                    info[match.Groups[1].Value] = match.Groups[2].Value;
                }
                // Every item must carry a date entry in this form, with full-width colons, or the
                // lookup or the parse throws.
                video.submit_date = DateTime.ParseExact(info["date"], "yyyy年MM月dd日 HH：mm：ss", CultureInfo.InvariantCulture);
                video.point.view = GetCount(info, "view", kind);
                video.point.res = GetCount(info, "res", kind);
                video.point.mylist = GetCount(info, "mylist", kind);
                video_list.Add(video);
            }
            return video_list;
        }

        /// <summary>
        /// Returns the first key ending in -name whose total- prefix matches the kind; with the
        /// keys total-view and weekly-view, TermPoint picks weekly-view. Commas are removed before
        /// parsing, and a missing count gives 0.
        /// </summary>
        private static int GetCount(Dictionary<string, string> info, string name, ParseRankingKind kind)
        {
            foreach (KeyValuePair<string, string> pair in info)
            {
                if (pair.Key.EndsWith("-" + name) && pair.Key.StartsWith("total-") == (kind == ParseRankingKind.TotalPoint))
                {
                    return int.Parse(pair.Value.Replace(",", ""));
                }
            }
            return 0;
        }
    }
}
