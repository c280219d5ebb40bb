/*
 * Unit tests for the ranking data layer: score correction and sorting, saving and reloading rank
 * files with chosen columns, the per-day result history, and the id/title filter. Every test
 * builds its videos through MakeVideo, so all submit dates match and the saved date column is
 * predictable. Files go to fixed names in the temp directory and are overwritten on each run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NicoTools;
using Xunit;

namespace tests
{
    public class RankingDataTests
    {
        /// <summary>
        /// Every score and history comparison below uses this one method, so the expected numbers
        /// depend on its settings.
        /// </summary>
        private static readonly RankingMethod method_ = new RankingMethod(HoseiKind.Vocaran, SortKind.Point, 20);

        /// <summary>
        /// Sets only id, title, counts and a fixed submit date; all other fields keep their
        /// defaults.
        /// </summary>
        private static Video MakeVideo(string id, int view, int res, int mylist, string title = "")
        {
            Video video = new Video();
            video.video_id = id;
            video.title = title;
            video.point = new VideoPoint(view, res, mylist);
            video.submit_date = new DateTime(2009, 4, 5, 12, 0, 0);
            return video;
        }

        [Fact]
        public void ScoreCorrectsResByViewAndMylistShare()
        {
            // correction = 1010 / 1110, so 100 res count as 90.
            Assert.Equal(1000 + 90 + 200, new VideoPoint(1000, 100, 10).CalcScore(method_));
            // All-zero counts must give 0, so the correction has to cope with a zero total.
            Assert.Equal(0, new VideoPoint(0, 0, 0).CalcScore(method_));
            List<Video> list = new List<Video> { MakeVideo("sm1", 10, 0, 0), MakeVideo("sm2", 10, 0, 1) };
            // The comparer puts the higher score first: one mylist lifts sm2 above sm1 at equal
            // views.
            list.Sort(method_.GetComparer());
            Assert.Equal("sm2", list[0].video_id);
        }

        [Fact]
        public void RankFileWritesAndReadsCustomColumns()
        {
            string path = Path.Combine(Path.GetTempPath(), "rank_custom.txt");
            Video video = MakeVideo("sm5", 1000, 100, 10, "タイトル");
            video.SetUserText(2, "4/4 3位");
            RankFileCustomFormat format = new RankFileCustomFormat("video_id\tpoint\tview\tres\tmylist\tdate\ttitle\tuser_text2\n", "video_id\tpoint\tview\tres\tmylist\tdate\ttitle\tuser_text2\n");
            new RankFile(new List<Video> { video }, format).Save(path, method_);
            // The point column holds the corrected score traced in the test above, 1290. The date
            // is written as year/month/day with a 24-hour time, and the line ends in CRLF.
            Assert.Equal("sm5\t1290\t1000\t100\t10\t2009/04/05 12:00:00\tタイトル\t4/4 3位\r\n", File.ReadAllText(path));

            RankFile read = new RankFile(path, format);
            Assert.Equal("sm5", read[0]);
            Assert.Equal(100, read.GetVideo(0).point.res);
            Assert.Equal(new DateTime(2009, 4, 5, 12, 0, 0), read.GetVideo(0).submit_date);
            Assert.Equal("4/4 3位", read.GetVideo(0).GetUserText(2));

            // With a format that names fewer columns, the fields it lacks come back as 0 views and
            // an empty title instead of failing.
            Video short_read = new RankFile(path, new RankFileCustomFormat("video_id\tpoint\n", "video_id\n")).GetVideo(0);
            Assert.Equal(0, short_read.point.view);
            Assert.Equal("", short_read.title);
        }

        [Fact]
        public void ResultListKeepsPartsRanksAndPoints()
        {
            DateTime day1 = new DateTime(2009, 4, 4, 20, 0, 0);
            DateTime day2 = day1.AddDays(1);
            List<Video> videos = new List<Video>();
            for (int i = 0; i < 10; i++)
            {
                // Views fall by 10 per index, from sm0 at 1000 down to sm9 at 910, and the day-one
                // ranks follow this order.
                videos.Add(MakeVideo("sm" + i, 1000 - i * 10, 0, 0));
            }
            RankingResultList list = new RankingResultList();
            list.AddAll(new RankFile(videos, new RankFileCustomFormat()), day1);
            // Day-two ranks follow list order, not score: sm9 with 5 views is first and sm0 with
            // 500 second, as GetPastMaxRank and GetLastRankString confirm below.
            list.AddAll(new RankFile(new List<Video> { MakeVideo("sm9", 5, 0, 0), MakeVideo("sm0", 500, 0, 0) }, new RankFileCustomFormat()), day2);
            string path = Path.Combine(Path.GetTempPath(), "result_list.txt");
            list.Save(path);
            // The first saved line is sm0's day-one entry: id, the date split into year, month and
            // day, two further fields, then views, res and mylists.
            Assert.StartsWith("sm0\t2009\t4\t4\t1\t1\t1000\t0\t0\r\n", File.ReadAllText(path));
            list = new RankingResultList();
            list.Load(path);

            // sm7 (rank 8) is in part 1 and sm8 (rank 9) only in part 2, so the split falls
            // between ranks 8 and 9.
            Assert.True(list.IsExistPart1("sm7"));
            Assert.False(list.IsExistPart1("sm8"));
            Assert.True(list.IsExistPart2("sm8"));
            Assert.Equal(1, list.GetPastMaxRank("sm9"));
            Assert.Equal("4/5 2位", list.GetLastRankString("sm0"));
            // sm8 is missing from the latest day, so it has no last-rank text even though it
            // ranked on day one.
            Assert.Equal("", list.GetLastRankString("sm8"));
            // 1000 from day one plus 500 from day two.
            Assert.Equal(1500, list.GetPastSumOfPointInPart1("sm0").view);
            Assert.False(list.IsRankInPart1("sm0", day2));
            Assert.True(list.IsRankInPart1("sm0", day2.AddDays(1)));
            // Rank 1 scored 1000 and 5 in the past: one day beats 600.
            Assert.Equal(2, list.GetHistoryRank(1, 600, method_));
            Assert.Equal(2, list.GetAllDays());

            // Removing the latest day makes day one the last again, so sm0's last rank goes back
            // to 4/4.
            list.Remove(day2);
            Assert.Equal(1, list.GetAllDays());
            Assert.Equal("4/4 1位", list.GetLastRankString("sm0"));

            // Loading a missing file leaves an empty list, dropping the day still held, rather
            // than throwing.
            list.Load(Path.Combine(Path.GetTempPath(), "no_such_result_list.txt"));
            Assert.Equal(0, list.GetAllDays());
        }

        [Fact]
        public void FilterDropsNamedVideosOrKeepsOnlyThem()
        {
            string text = "# comment\r\nid\tsm1\r\ntitle\t歌ってみた\r\n\r\nretitle\tsm3\t新しい題\r\n";
            Video by_id = MakeVideo("sm1", 0, 0, 0, "a");
            Video by_title = MakeVideo("sm2", 0, 0, 0, "【初音ミク】歌ってみた");
            Video other = MakeVideo("sm3", 0, 0, 0, "c");
            Filter ng = new Filter();
            ng.Parse(text);
            Assert.False(ng.IsThrough(by_id));
            Assert.False(ng.IsThrough(by_title));
            Assert.True(ng.IsThrough(other));
            Filter only = new Filter(false);
            only.Parse(text);
            Assert.True(only.IsThrough(by_title));
            Assert.False(only.IsThrough(other));

            ng.DoEffect(other);
            ng.DoEffect(by_id);
            Assert.Equal("新しい題", other.title);
            Assert.Equal("a", by_id.title);
        }
    }
}
