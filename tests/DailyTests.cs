using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using nicorank;
using NicoTools;
using Xunit;

namespace tests
{
    public class DailyTests
    {
        private FormMain form_;
        private NicoDaily daily_;

        public DailyTests()
        {
            TestEnv.Init();
            TestEnv.ClearDaily();
            form_ = TestEnv.NewForm();
            daily_ = TestEnv.Daily(form_);
        }

        // A line of the default rank file format (res 0).
        private static string Line(string id, int view, int mylist, DateTime date)
        {
            return id + "\t0\t" + view + "\t0\t" + mylist + "\t" + date.ToString("yyyy/MM/dd HH:mm:ss") + "\tt\r\n";
        }

        private static Video MakeVideo(string id, int view, int mylist, DateTime date)
        {
            Video video = new Video();
            video.video_id = id;
            video.point = new VideoPoint(view, 0, mylist);
            video.submit_date = date;
            return video;
        }

        [Fact]
        public void FormShowsTheChosenDaysTimes()
        {
            form_.daily_control_.day_picker_.Value = new DateTime(2009, 4, 5, 9, 30, 0);
            Assert.Equal(new DateTime(2009, 4, 5, 20, 0, 0), daily_.GetStartTime());
            string text = form_.daily_control_.times_label_.Text;
            foreach (string time in new[] { "04/05 05:00", "04/05 06:00", "04/05 19:00", "04/05 20:00", "04/05 20:50" })
            {
                Assert.Contains(time, text);
            }
        }

        [Fact]
        public void IchinenListKeepsEachDaysFiveBest()
        {
            StringBuilder input = new StringBuilder();
            DateTime day = new DateTime(2008, 4, 5, 12, 0, 0);
            for (int i = 1; i <= 7; i++)
            {
                input.Append(Line("sm10" + i, i * 100, 0, day));
            }
            input.Append(Line("sm201", 5, 0, day.AddDays(1)));
            File.WriteAllText("C:/niconico/daily/ichinen_in.txt", input.ToString());
            daily_.MakeDailyIchinenList(new InputOutputOption("C:/niconico/daily/ichinen_in.txt", "C:/niconico/daily/ichinen_out.txt"));
            RankFile output = new RankFile("C:/niconico/daily/ichinen_out.txt", new RankFileCustomFormat());
            Assert.Equal(new[] { "sm107", "sm106", "sm105", "sm104", "sm103", "sm201" },
                output.GetVideoList().ConvertAll(v => v.video_id).ToArray());
        }

        [Fact]
        public void WeeklyListGathersLastWeeksIds()
        {
            DateTime now = DateTime.Now;
            DateTime from = now.AddDays((int)DayOfWeek.Tuesday - (int)now.DayOfWeek - 7).Date.AddHours(17.0);
            DateTime inside = from.AddDays(1);
            File.WriteAllText("C:/niconico/daily/nicorank_list.txt",
                "sm5000002\t" + inside.ToString("yyyy\tM\td") + "\t1\t1\t0\t0\t0\r\n" +
                "sm4000001\t" + inside.ToString("yyyy\tM\td") + "\t1\t2\t0\t0\t0\r\n" +
                "sm5000009\t" + from.AddDays(-1).ToString("yyyy\tM\td") + "\t1\t1\t0\t0\t0\r\n");
            StringBuilder rank_tag = new StringBuilder(Line("sm5000001", 0, 0, inside) + Line("sm5000002", 0, 0, inside));
            for (int i = 0; i < 98; i++)
            {
                rank_tag.Append(Line("sm5100000", 0, 0, from.AddDays(-2)));
            }
            string path = "E:/nicoran/gen/" + from.AddDays(9).ToString("yyyyMMdd") + "/rank_tag.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, rank_tag.ToString());
            try
            {
                daily_.CalcWeeklyList();
            }
            finally
            {
                Directory.Delete("E:", true);
            }
            Assert.Equal("sm5000001\r\nsm5000002\r\n", TestEnv.Log(form_));
        }

        [Fact]
        public void CheckDupShowsIdsSharedWithEarlierMylists()
        {
            Directory.CreateDirectory("C:/niconico/project/database/mylist");
            for (int i = 1; i <= 19; i++)
            {
                File.WriteAllText("C:/niconico/project/database/mylist/1-" + i + ".txt",
                    Line("sm" + (600 + i), 1, 0, DateTime.Now) + (i == 3 ? Line("sm601", 1, 0, DateTime.Now) : ""));
            }
            form_.network_.CheckAndLoginNiconico("test@example.jp", "nicopass");
            daily_.CheckDup();
            Assert.Equal("3, 1, sm601\r\n", TestEnv.Log(form_));
        }

        [Fact]
        public void RemakeRanksTheFilteredSumupLists()
        {
            daily_.SetStartTime(new DateTime(2009, 4, 5));
            DateTime old = new DateTime(2009, 4, 2, 12, 0, 0);
            Directory.CreateDirectory("C:/niconico/daily/20090405");
            File.WriteAllText("C:/niconico/daily/20090405/getthumbinfo.txt",
                Line("sm601", 900, 0, old) + Line("sm602", 800, 0, old) + Line("sm603", 700, 0, old));
            File.WriteAllText("C:/niconico/daily/20090405/getthumbinfo_ori.txt", Line("sm601", 900, 0, old) + Line("sm602", 800, 0, old));
            string filter_path = "C:/niconico/config/daily_filter.txt";
            string filter = File.ReadAllText(filter_path);
            File.WriteAllText(filter_path, "id\tsm602\r\n");
            try
            {
                daily_.RemakeRankAfterSumup();
            }
            finally
            {
                File.WriteAllText(filter_path, filter);
            }
            RankFile rank2 = new RankFile("C:/niconico/daily/20090405/rank2.txt", new RankFileCustomFormat());
            Assert.Equal(new[] { "sm601", "sm603", "sm2900000" }, rank2.GetVideoList().ConvertAll(v => v.video_id).ToArray());
        }

        [Fact]
        public void VocKindNamesOneVoiceElseFive()
        {
            Assert.Equal(1, NicoDaily.GetVocKind("【初音ミク】オリジナル曲"));
            Assert.Equal(7, NicoDaily.GetVocKind("巡音ルカ オリジナル"));
            Assert.Equal(5, NicoDaily.GetVocKind("ミクとKAITOのデュエット"));
            Assert.Equal(5, NicoDaily.GetVocKind("インスト"));
        }

        [Fact]
        public void VideoListLabelsRanksThenLetters()
        {
            List<Video> videos = new List<Video>();
            for (int i = 0; i < 15; i++)
            {
                videos.Add(MakeVideo("v" + i, 0, 0, DateTime.Now));
            }
            Assert.Equal("8 v7 7 v6 6 v5 5 v4 \r\n4 v3 3 v2 2 v1 1 v0 \r\n" +
                "a v8 b v9 c v10 d v11 e v12 f v13 \r\ng v14 ",
                daily_.MakeUpVideoList(new RankFile(videos, new RankFileCustomFormat())));
        }

        [Fact]
        public void IchinenVideoIsLastYearsOrTheFallback()
        {
            Assert.Equal("sm2900000", daily_.GetIchinenVideoId(new DateTime(2009, 4, 5, 20, 0, 0)));
            Assert.Equal("sm9", daily_.GetIchinenVideoId(new DateTime(2009, 4, 6, 20, 0, 0)));
        }

        [Fact]
        public void NewVideosPickedByAgeAndMylistRate()
        {
            daily_.SetStartTime(new DateTime(2009, 4, 5));
            DateTime start = daily_.GetStartTime();
            RankingResultList history = new RankingResultList();
            history.AddAll(new RankFile(new List<Video> { MakeVideo("sm700", 0, 0, start) }, new RankFileCustomFormat()), start.AddDays(-1));
            List<Video> videos = new List<Video>
            {
                MakeVideo("sm701", 2000, 0, start.AddHours(-2)),
                MakeVideo("sm702", 100, 0, start.AddHours(-3)),
                MakeVideo("sm703", 1000, 10, start.AddHours(-10)),
                MakeVideo("sm704", 1000, 50, start.AddHours(-30)),
                MakeVideo("sm705", 2000, 0, start.AddHours(-31)),
                MakeVideo("sm700", 5000, 0, start.AddHours(-4)),
                MakeVideo("sm706", 500, 0, start.AddHours(-5)),
            };
            List<Video> picked = daily_.FilterNewAndHighMylistRate(videos, history);
            Assert.Equal(new[] { "sm704", "sm703", "sm706", "sm702" }, picked.ConvertAll(v => v.video_id).ToArray());
        }
    }
}
