using System;
using System.Collections.Generic;
using System.IO;
using nicorank;
using NicoTools;
using Xunit;

namespace tests
{
    // The jobs that talk to niconico, here to the stand-in (stubs/NicoServer) on the sample day.
    public class NicoAccessTests
    {
        private const string mail_ = "test@example.jp";
        private const string day_dir_ = "C:/niconico/daily/20090405/";
        private FormMain form_;
        private NicoDaily daily_;

        public NicoAccessTests()
        {
            TestEnv.Init();
            TestEnv.ClearDaily();
            form_ = TestEnv.NewForm();
            daily_ = TestEnv.Daily(form_);
            daily_.SetStartTime(new DateTime(2009, 4, 5));
        }

        private static string[] Lines(string path)
        {
            return File.ReadAllLines(path);
        }

        private void Prepare()
        {
            daily_.SumupForPrepare(new NicoPathManager(), mail_, "nicopass", false);
            Assert.DoesNotContain("集計エラー", TestEnv.Log(form_));
        }

        [Fact]
        public void SumupForPrepareWritesTheCandidates()
        {
            Prepare();
            string tag = File.ReadAllText(day_dir_ + "rank_tag.txt");
            Assert.Contains("歌ってみた1", tag);
            Assert.DoesNotContain("sm2900000", tag);
            Assert.True(Lines(day_dir_ + "rank_pre.txt").Length >= 150);
            Assert.True(Lines(day_dir_ + "rank_original_pre.txt").Length >= 150);
            string[] ok = Lines(day_dir_ + "rank_pre_filter_ok.txt");
            Assert.True(ok.Length >= 100);
            // NG titles pass with a locked VOCALOID tag only.
            Assert.Contains(ok, l => l.Contains("\t歌ってみた1\t"));
            Assert.Contains("歌ってみた3", File.ReadAllText(day_dir_ + "rank_pre_filter_ng.txt"));
            Assert.True(Lines(day_dir_ + "rank_original_pre_filter_ok.txt").Length >= 150);
            Assert.Contains("リンPV", File.ReadAllText(day_dir_ + "rank_original_pre_filter_ng.txt"));
            string[] rank = Lines(day_dir_ + "rank.txt");
            Assert.True(rank.Length >= 12);
            Assert.StartsWith("sm2900000\t", rank[8]);
        }

        [Fact]
        public void SumupAddsThePvAndReportsTheDeletedVideo()
        {
            Prepare();
            daily_.Sumup(true, new List<string> { "sm6590097" }, new NicoPathManager(), mail_, "nicopass");
            string log = TestEnv.Log(form_);
            Assert.DoesNotContain("集計エラー", log);
            Assert.Contains("sm6592910 の情報を取得できませんでした。（DELETED）", log);
            Assert.True(Lines(day_dir_ + "getthumbinfo.txt").Length >= 150);
            Assert.True(File.Exists(day_dir_ + "getthumbinfo_ori.txt"));
            string[] rank = Lines(day_dir_ + "rank.txt");
            Assert.StartsWith("sm6590097\t", rank[rank.Length - 1]);
            Assert.Contains("sm6590097\t2009\t4\t5\t2\t", File.ReadAllText("C:/niconico/daily/nicorank_list.txt"));
        }

        [Fact]
        public void Func3WritesTheMylists()
        {
            string dir = "C:/niconico/project/database/mylist/";
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            daily_.Func3();
            Assert.Equal(25, Directory.GetFiles(dir, "1-*.txt").Length);
            string[] first = Lines(dir + "1-1.txt");
            Assert.Equal(3, first.Length);
            // The second mylist holds the first one's first video too.
            Assert.Contains(Lines(dir + "1-2.txt"), l => l.StartsWith(first[0].Split('\t')[0] + "\t"));
            Assert.Equal(3, Lines(dir + "2-1.txt").Length);
        }

        [Fact]
        public void RefusedLoginEndsInAnErrorLine()
        {
            daily_.SumupForPrepare(new NicoPathManager(), mail_, "wrong", false);
            string log = TestEnv.Log(form_);
            Assert.Contains("集計エラー：ニコニコ動画にログインできませんでした。", log);
            Assert.False(File.Exists(day_dir_ + "rank_tag.txt"));
        }

        [Fact]
        public void RankingRssGivesTotalOrTermCounts()
        {
            string dir = "C:/niconico/daily/rss_test/";
            string item = "<item><title>{0}</title><link>http://www.nicovideo.jp/watch/{0}</link><description><![CDATA[" +
                "<strong class=\"nico-info-date\">2009年04月0{1}日 12：30：00</strong>" +
                "<strong class=\"nico-info-total-view\">12,345</strong><strong class=\"nico-info-total-res\">1,000</strong>" +
                "<strong class=\"nico-info-total-mylist\">2,500</strong><strong class=\"nico-info-daily-view\">1,234</strong>" +
                "<strong class=\"nico-info-daily-res\">56</strong><strong class=\"nico-info-daily-mylist\">78</strong>]]></description></item>";
            string rss = "<rss version=\"2.0\"><channel><title>r</title>" + string.Format(item, "sm1", 4) +
                string.Format(item, "sm2", 6) + "</channel></rss>";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "daily_all.xml", rss);
            File.WriteAllText(dir + "daily_vocaloid.xml", rss);

            List<Video> total = NicoListManager.ParseRanking(dir, new DateTime(2009, 4, 5, 20, 0, 0), NicoListManager.ParseRankingKind.TotalPoint);
            Assert.Single(total);
            Assert.Equal("sm1", total[0].video_id);
            Assert.Equal(new DateTime(2009, 4, 4, 12, 30, 0), total[0].submit_date);
            Assert.Equal(new[] { 12345, 1000, 2500 }, new[] { total[0].point.view, total[0].point.res, total[0].point.mylist });

            List<Video> term = NicoListManager.ParseRanking(dir, new DateTime(2009, 4, 6, 20, 0, 0), NicoListManager.ParseRankingKind.TermPoint);
            Assert.Equal(2, term.Count);
            Assert.Equal(new[] { 1234, 56, 78 }, new[] { term[1].point.view, term[1].point.res, term[1].point.mylist });
        }
    }
}
