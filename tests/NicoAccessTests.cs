/*
 * Tests the niconico jobs of NicoDaily and the ranking RSS parser of NicoListManager against files
 * on disk and the text logged to the main form. The constructor resets the environment, then
 * builds a form and a NicoDaily with a fixed start day. Each test runs one job and checks the
 * files it leaves under that day's folder, or in the database folders, together with the log. Item
 * and WriteRss build the RSS feeds that some tests read. CountNicorankAppearances runs on its own
 * thread while the test closes the dialog boxes it opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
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

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from cleared daily data
        /// and a fresh form. The start time picks the day whose folder day_dir_ names.
        /// </summary>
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

        /// <summary>
        /// Runs the preparation step with the accepted password and the last argument false. It
        /// fails at once if the error text appears in the log, so a later assertion cannot be
        /// blamed on a broken setup.
        /// </summary>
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
            // This id must not be in the tag file, yet it is expected as the ninth line of
            // rank.txt below.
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
            // rank[8] needs at least nine lines, and the bound of 12 covers that.
            Assert.True(rank.Length >= 12);
            Assert.StartsWith("sm2900000\t", rank[8]);
        }

        [Fact]
        public void SumupAddsThePvAndReportsTheDeletedVideo()
        {
            Prepare();
            // Passing true with a one-id list appends that video. The checks below expect it as
            // the last line of rank.txt and as a line in nicorank_list.txt.
            daily_.Sumup(true, new List<string> { "sm6590097" }, new NicoPathManager(), mail_, "nicopass");
            string log = TestEnv.Log(form_);
            Assert.DoesNotContain("集計エラー", log);
            // The job keeps going past a video reported as DELETED and only logs that its info
            // could not be fetched.
            Assert.Contains("sm6592910 の情報を取得できませんでした。（DELETED）", log);
            Assert.True(Lines(day_dir_ + "getthumbinfo.txt").Length >= 150);
            Assert.True(File.Exists(day_dir_ + "getthumbinfo_ori.txt"));
            string[] rank = Lines(day_dir_ + "rank.txt");
            Assert.StartsWith("sm6590097\t", rank[rank.Length - 1]);
            Assert.Contains("sm6590097\t2009\t4\t5\t2\t", File.ReadAllText("C:/niconico/daily/nicorank_list.txt"));
        }

        [Fact]
        public void SumupTakesShortCandidateLists()
        {
            // Writes short candidate lists by hand instead of calling Prepare: two ids in one list
            // and one in the other. Sumup then runs with false and a null list.
            Directory.CreateDirectory(day_dir_);
            File.WriteAllText(day_dir_ + "rank_pre_filter_ok.txt", "sm6590194\r\nsm6590388\r\n");
            File.WriteAllText(day_dir_ + "rank_original_pre_filter_ok.txt", "sm6590194\r\n");
            daily_.Sumup(false, null, new NicoPathManager(), mail_, "nicopass");
            Assert.DoesNotContain("集計エラー", TestEnv.Log(form_));
            Assert.Contains("sm6590388\t", File.ReadAllText(day_dir_ + "rank.txt"));
        }

        [Fact]
        public void DownloadMylistDatabaseWritesTheMylists()
        {
            // Removes earlier output so the file counts below reflect only this run.
            string dir = "C:/niconico/project/database/mylist/";
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            daily_.DownloadMylistDatabase();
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
            // A wrong password must produce the login error line and stop the job before
            // rank_tag.txt is written.
            daily_.SumupForPrepare(new NicoPathManager(), mail_, "wrong", false);
            string log = TestEnv.Log(form_);
            Assert.Contains("集計エラー：ニコニコ動画にログインできませんでした。", log);
            Assert.False(File.Exists(day_dir_ + "rank_tag.txt"));
        }

        // A ranking RSS item: submitted on day (April 2009), totals 12,345 / 1,000 / 2,500, the day's 1,234 / 56 / 78.
        internal static string Item(string id, string title, int day)
        {
            // The day is appended after a literal "0", so only single-digit days give a two-digit
            // day field; 10 would give "010".
            return "<item><title>" + title + "</title><link>http://www.nicovideo.jp/watch/" + id + "</link><description><![CDATA[" +
                "<strong class=\"nico-info-date\">2009年04月0" + day + "日 12：30：00</strong>" +
                "<strong class=\"nico-info-total-view\">12,345</strong><strong class=\"nico-info-total-res\">1,000</strong>" +
                "<strong class=\"nico-info-total-mylist\">2,500</strong><strong class=\"nico-info-daily-view\">1,234</strong>" +
                "<strong class=\"nico-info-daily-res\">56</strong><strong class=\"nico-info-daily-mylist\">78</strong>]]></description></item>";
        }

        internal static void WriteRss(string path, params string[] items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Creates the folder first, then wraps the items in a minimal RSS 2.0 channel.
            File.WriteAllText(path, "<rss version=\"2.0\"><channel><title>r</title>" + string.Concat(items) + "</channel></rss>");
        }

        [Fact]
        public void RankingRssGivesTotalOrTermCounts()
        {
            string dir = "C:/niconico/daily/rss_test/";
            WriteRss(dir + "daily_all.xml", Item("sm1", "sm1", 4), Item("sm2", "sm2", 6));
            WriteRss(dir + "daily_vocaloid.xml", Item("sm1", "sm1", 4), Item("sm2", "sm2", 6));

            // With TotalPoint at 20:00 on day 5, only sm1 is expected. It was submitted on day 4,
            // while sm2 is dated day 6. Its counts are the item's totals, parsed without the
            // thousands separators.
            List<Video> total = NicoListManager.ParseRanking(dir, new DateTime(2009, 4, 5, 20, 0, 0), NicoListManager.ParseRankingKind.TotalPoint);
            Assert.Single(total);
            Assert.Equal("sm1", total[0].video_id);
            Assert.Equal(new DateTime(2009, 4, 4, 12, 30, 0), total[0].submit_date);
            Assert.Equal(new[] { 12345, 1000, 2500 }, new[] { total[0].point.view, total[0].point.res, total[0].point.mylist });

            // With TermPoint on day 6 both videos are returned, and the second carries the daily
            // counts 1,234 / 56 / 78.
            List<Video> term = NicoListManager.ParseRanking(dir, new DateTime(2009, 4, 6, 20, 0, 0), NicoListManager.ParseRankingKind.TermPoint);
            Assert.Equal(2, term.Count);
            Assert.Equal(new[] { 1234, 56, 78 }, new[] { term[1].point.view, term[1].point.res, term[1].point.mylist });
        }

        [Fact]
        public void CountNicorankAppearancesWritesTheOriginalsWithCachePageCounts()
        {
            string cache_dir = "C:/niconico/project/database/nicoran/";
            Directory.CreateDirectory(cache_dir);
            // Of the pages 17 to 98, only 40 and 80 satisfy i % 40 == 0 and link to sm501. That
            // gives the page count 2 in the expected line.
            for (int i = 17; i <= 98; i++)
            {
                File.WriteAllText(cache_dir + i + "_cache.html", i % 40 == 0 ? "<a href=\"watch/sm501\">" : "");
            }
            WriteRss("E:/nicoran/ranking_html/2009033023_1/daily_all.xml", Item("sm501", "オリジナル曲", 4), Item("sm502", "カバー", 4));
            Exception error = null;
            // An exception thrown on another thread would not fail the test, so it is stored in
            // error and checked after the join.
            Thread job = new Thread(() => { try { daily_.CountNicorankAppearances(); } catch (Exception e) { error = e; } });
            job.Start();
            try
            {
                // Closes the "done." box as its user would.
                while (!job.Join(200))
                {
                    // Every 200 ms the loop closes every open form other than FormMain through
                    // BeginInvoke, so the close runs on the form's own thread. ToArray copies the
                    // list first, because closing a form changes Application.OpenForms while it is
                    // being enumerated.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is FormMain)).ToArray())
                    {
                        box.BeginInvoke(new Action(box.Close));
                    }
                }
            }
            finally
            {
                Directory.Delete("E:", true);
            }
            Assert.Null(error);
            // The expected fields, in order, are: the id, 2847, the daily view, res and mylist
            // counts, the submit time, the title, the two cache pages, the total views and the
            // total mylists. The item titled カバー does not appear.
            Assert.Equal(new[] { "sm501\t2847\t1234\t56\t78\t2009/04/04 12:30:00\tオリジナル曲\t2\t12345\t2500" },
                Lines("C:/niconico/project/database/data5.txt"));
        }
    }
}
