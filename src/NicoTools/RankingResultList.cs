/*
 * Keeps a flat list of past daily entries, one per video per day, loaded from and saved to a
 * tab-separated text file. AddAll records a day's rank file and Remove drops a day. The query
 * methods read back a video's history, mostly only its part 1 entries through Part1Of. Dates are
 * stored without a time of day, so every lookup matches by calendar day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IJLib;

namespace NicoTools
{
    // The history of past daily results: which video ranked where on which day.
    public class RankingResultList
    {
        /// <summary>
        /// Only the raw view, res and mylist counts are kept, not a score, so scores are recomputed
        /// with whatever RankingMethod is passed later.
        /// </summary>
        private class Entry
        {
            public string video_id;
            public DateTime date;
            public int part;
            public int rank;
            public VideoPoint point;
        }

        private List<Entry> entries_ = new List<Entry>();

        public void Load(string path)
        {
            // Clearing first means a missing file leaves the list empty instead of keeping old
            // entries.
            entries_.Clear();
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in IJStringUtil.SplitWithCRLF(IJFile.Read(path)))
            {
                // Each line has nine tab fields: video_id, year, month, day, part, rank, view, res
                // and mylist, the same order Save writes.
                string[] f = line.Split('\t');
                entries_.Add(new Entry
                {
                    video_id = f[0],
                    date = new DateTime(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3])),
                    part = int.Parse(f[4]),
                    rank = int.Parse(f[5]),
                    point = new VideoPoint(int.Parse(f[6]), int.Parse(f[7]), int.Parse(f[8]))
                });
            }
        }

        public void Save(string path)
        {
            StringBuilder builder = new StringBuilder();
            foreach (Entry e in entries_)
            {
                // The tabs inside the date format are written literally, so the date becomes
                // separate year, month and day fields without leading zeros, which is what Load
                // parses back.
                builder.Append(e.video_id + "\t" + e.date.ToString("yyyy\tM\td") + "\t" + e.part + "\t" + e.rank + "\t" +
                    e.point.view + "\t" + e.point.res + "\t" + e.point.mylist + "\r\n");
            }
            IJFile.Write(path, builder.ToString());
        }

        // Entries 0 to 7 are part 1, the rest part 2.
        public void AddAll(RankFile rank_file, DateTime date)
        {
            // Nothing checks for an existing day, so adding the same date twice stores its entries
            // twice; Remove(date) is how a day is redone. For example, index 7 becomes rank 8 in
            // part 1 and index 8 becomes rank 9 in part 2.
            for (int i = 0; i < rank_file.Count; i++)
            {
                Video video = rank_file.GetVideo(i);
                entries_.Add(new Entry
                {
                    video_id = video.video_id,
                    date = date.Date,
                    part = i < 8 ? 1 : 2,
                    rank = i + 1,
                    point = video.point
                });
            }
        }

        public void Remove(DateTime date)
        {
            entries_.RemoveAll(e => e.date == date.Date);
        }

        public bool IsRankInPart1(string video_id, DateTime date)
        {
            // True when the video has no part-1 entry on that day, false when it has one.
            return !entries_.Exists(e => e.part == 1 && e.video_id == video_id && e.date == date.Date);
        }

        public VideoPoint GetPastSumOfPointInPart1(string video_id)
        {
            VideoPoint sum = new VideoPoint();
            foreach (Entry e in Part1Of(video_id))
            {
                sum.view += e.point.view;
                sum.res += e.point.res;
                sum.mylist += e.point.mylist;
            }
            return sum;
        }

        public bool IsExistPart1(string video_id)
        {
            return Part1Of(video_id).Count > 0;
        }

        public bool IsExistPart2(string video_id)
        {
            return entries_.Exists(e => e.part == 2 && e.video_id == video_id);
        }

        public int GetPastMaxRank(string video_id)
        {
            // This is the smallest rank number among the video's part-1 entries; with no entries
            // it stays int.MaxValue.
            int best = int.MaxValue;
            foreach (Entry e in Part1Of(video_id))
            {
                best = Math.Min(best, e.rank);
            }
            return best;
        }

        public string GetLastRankString(string video_id)
        {
            List<Entry> list = Part1Of(video_id);
            if (list.Count == 0)
            {
                return "";
            }
            // Starts from the first entry and replaces it only on a strictly later date, so with
            // two entries on one day the earlier-listed one wins.
            Entry last = list[0];
            foreach (Entry e in list)
            {
                if (e.date > last.date)
                {
                    last = e;
                }
            }
            return last.date.Month + "/" + last.date.Day + " " + last.rank + "位";
        }

        // 1 + the number of past days whose part-1 entry at that rank scored more.
        public int GetHistoryRank(int rank, int point, RankingMethod method)
        {
            // Only strictly greater scores count, so ties do not push the rank down. For example,
            // past rank-3 scores of 5000, 4000 and 2000 against a point of 4500 give 1 + 1 = 2.
            return 1 + entries_.FindAll(e => e.part == 1 && e.rank == rank && e.point.CalcScore(method) > point).Count;
        }

        public int GetAllDays()
        {
            // Counts distinct days across both parts.
            HashSet<DateTime> days = new HashSet<DateTime>();
            foreach (Entry e in entries_)
            {
                days.Add(e.date);
            }
            return days.Count;
        }

        private List<Entry> Part1Of(string video_id)
        {
            return entries_.FindAll(e => e.part == 1 && e.video_id == video_id);
        }
    }
}
