using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using nicorank;
using NicoTools;
using Xunit;

namespace tests
{
    public class ConversionTests
    {
        private const string day_dir_ = "C:/niconico/daily/20090405/";
        private const string flv_dir_ = "C:/niconico/daily/flv/";
        private const string trans_dir_ = "C:/niconico/daily/trans/";
        private const string mail_ = "test@example.jp";
        private const string password_ = "nicopass";
        private FormMain form_;
        private NicoDaily daily_;

        public ConversionTests()
        {
            TestEnv.Init();
            TestEnv.ClearDaily();
            form_ = TestEnv.NewForm();
            daily_ = TestEnv.Daily(form_);
            daily_.SetStartTime(new DateTime(2009, 4, 5));
        }

        // Writes the day's rank.txt (daily custom format) and, unless download is wanted, one flv for all ids.
        private static string[] PrepareDay(int count, string first_id, bool has_flv, bool has_audio)
        {
            Directory.CreateDirectory(day_dir_);
            Directory.CreateDirectory(flv_dir_);
            string[] ids = Enumerable.Range(1, count).Select(i => i == 1 && first_id != null ? first_id : "sm90000" + i.ToString("00")).ToArray();
            File.WriteAllText(day_dir_ + "rank.txt", string.Concat(ids.Select((id, i) =>
                id + "\t0\t" + (1000 - i) + "\t10\t5\t2009/04/04 12:00:00\t初音ミク 曲" + (i + 1) + "\t\t\r\n")));
            if (has_flv)
            {
                string audio = has_audio ? "-f lavfi -i sine=f=440:d=5 -c:a libmp3lame -ar 44100 " : "";
                RunTool("ffmpeg", "-y -f lavfi -i testsrc=s=160x120:r=30:d=5 " + audio + "-c:v flv1 " + Path.GetFullPath(flv_dir_ + "base.flv"));
                foreach (string id in ids)
                {
                    File.Copy(flv_dir_ + "base.flv", flv_dir_ + id + ".flv", true);
                }
            }
            return ids;
        }

        private static string RunTool(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, "-v error " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void RunMakesTheDaysVideo()
        {
            string[] ids = PrepareDay(13, null, true, true);
            daily_.Run(false, null, mail_, password_);
            foreach (string id in ids)
            {
                Assert.True(new FileInfo(trans_dir_ + id + ".avi").Length >= 10000);
                Assert.True(new FileInfo(trans_dir_ + id + ".wav").Length >= 10000);
            }
            foreach (string name in new[] { "1", "13", "title", "op2", "op3", "op4", "op5" })
            {
                Assert.True(File.Exists(day_dir_ + name + ".png"), name);
            }
            string script = File.ReadAllText(day_dir_ + "script_ranking.avs");
            Assert.Contains("E(\"" + ids[0] + "\", 1)", script);
            Assert.Contains("E(\"" + ids[12] + "\", 13)", script);
            Assert.Contains("2009年4月5日", File.ReadAllText(day_dir_ + "uploadtext.txt"));
            Assert.True(new FileInfo("C:/niconico/daily/fin/20090405.mp4").Length > 0);
            Assert.True(File.Exists("C:/niconico/daily/token.txt"));
            Assert.Contains("動画を作成しました。", TestEnv.Log(form_));
        }

        [Fact]
        public void RunForPrepareDownloadsAndConverts()
        {
            string id = File.ReadLines("stubs/NicoServer/data/videos.tsv").Select(l => l.Split('\t'))
                .First(f => f[6] == "0" && f[0] != "sm6590194")[0];
            PrepareDay(1, id, false, false);
            daily_.RunForPrepare(mail_, password_, true);
            Assert.True(File.Exists(flv_dir_ + id + ".flv"));
            Assert.True(new FileInfo(trans_dir_ + id + ".avi").Length >= 10000);
            Assert.True(new FileInfo(trans_dir_ + id + ".wav").Length >= 10000);
            Assert.Contains("動画の準備が終わりました。", TestEnv.Log(form_));
        }

        [Fact]
        public void CutListAndFadesShapeTheWav()
        {
            // The sample cut list takes seconds 1 to 4 of its video; fades are 1 s in, 2 s out.
            string[] cut = File.ReadAllText("C:/niconico/config/cut_list.txt").Split('\t', '\r', '\n');
            PrepareDay(1, cut[0], true, true);
            daily_.RunForPrepare(mail_, password_, false);
            byte[] wav = File.ReadAllBytes(trans_dir_ + cut[0] + ".wav");
            int data = Encoding.ASCII.GetString(wav, 0, 200).IndexOf("data") + 8;
            int samples = (wav.Length - data) / 4;
            Func<int, int> peak = from => Enumerable.Range(from, 441).Max(i => Math.Abs((int)BitConverter.ToInt16(wav, data + i * 4)));
            Assert.InRange(samples / 44100.0, 2.95, 3.05);
            Assert.True(peak(0) < 1000);
            Assert.True(peak(samples / 2) > 20000);
            Assert.True(peak(samples - 441) < 1000);
            string frames = RunTool("ffprobe", "-select_streams v -show_entries stream=nb_frames -of csv=p=0 " + Path.GetFullPath(trans_dir_ + cut[0] + ".avi"));
            Assert.InRange(int.Parse(frames.Trim()), 70, 74);
        }

        [Fact]
        public void MissingWavStopsRun()
        {
            string[] ids = PrepareDay(1, null, true, false);
            Exception e = Assert.Throws<Exception>(() => daily_.Run(false, null, mail_, password_));
            Assert.Equal("ファイルが存在しません。", e.Message);
            Assert.True(File.Exists(trans_dir_ + ids[0] + ".avi"));
            Assert.False(File.Exists(trans_dir_ + ids[0] + ".wav"));
            Assert.False(File.Exists(day_dir_ + "1.png"));
        }

        [Fact]
        public void ScriptDropsLinesPastTheRankFile()
        {
            string[] ids = PrepareDay(8, null, true, true);
            daily_.Run(false, null, mail_, password_);
            string script = File.ReadAllText(day_dir_ + "script_ranking.avs");
            Assert.Contains("E(\"" + ids[7] + "\", 8)", script);
            Assert.DoesNotContain(", 9)", script);
            Assert.DoesNotContain("(\"%%id", script);
            Assert.Contains("Pic(\"op5.png\")", script);
        }

        [Fact]
        public void LayoutTextIsDrawnWhereItSays()
        {
            // layout_op4.txt: size 640x480, background #102040, field 0 at (280, 200), 72 px, #FFD700.
            Directory.CreateDirectory(day_dir_);
            daily_.MakePicture(day_dir_, 12345, 2, 99999, 1, 30, 5);
            using (Bitmap bitmap = new Bitmap(day_dir_ + "op4.png"))
            {
                Assert.Equal(new Size(640, 480), bitmap.Size);
                Assert.Equal(Color.FromArgb(0x10, 0x20, 0x40).ToArgb(), bitmap.GetPixel(20, 20).ToArgb());
                bool is_gold = false;
                for (int x = 280; x < 330; x++)
                {
                    for (int y = 200; y < 290; y++)
                    {
                        Color c = bitmap.GetPixel(x, y);
                        is_gold |= c.R > 230 && c.G > 190 && c.B < 40;
                    }
                }
                Assert.True(is_gold);
            }
        }

        [Fact]
        public void ReSumupForPrepareReadsTheDaysRankingFolder()
        {
            PrepareDay(1, "sm2900000", true, true);
            File.WriteAllText(day_dir_ + "rank_tag.txt", "");
            NicoAccessTests.WriteRss("C:/niconico/daily/ranking/20090405060000/daily_all.xml", NicoAccessTests.Item("sm6590388", "ミクoriginal14", 4));
            NicoAccessTests.WriteRss("C:/niconico/daily/ranking/20090406060000/daily_all.xml", NicoAccessTests.Item("sm6590291", "リンPV62", 4));
            daily_.ReSumupForPrepare(mail_, password_);
            Assert.Equal(new[] { "sm6590388", "sm2900000" }, File.ReadAllLines(day_dir_ + "rank.txt").Select(l => l.Split('\t')[0]));
            Assert.True(new FileInfo(trans_dir_ + "sm6590388.avi").Length >= 10000);
        }

        [Fact]
        public void RemakeReplacesTheDaysResultsBeforeTheVideo()
        {
            string[] ids = PrepareDay(8, null, true, true);
            File.WriteAllText("C:/niconico/daily/nicorank_list.txt",
                "sm1\t2009\t4\t5\t1\t1\t0\t0\t0\r\nsm2\t2009\t4\t4\t1\t1\t0\t0\t0\r\n");
            daily_.Remake(false, null, new NicoPathManager(), mail_, password_);
            string[] results = File.ReadAllLines("C:/niconico/daily/nicorank_list.txt");
            Assert.Equal(new[] { "sm2" }.Concat(ids), results.Select(l => l.Split('\t')[0]));
            Assert.StartsWith(ids[7] + "\t2009\t4\t5\t1\t8\t", results[8]);
            Assert.True(new FileInfo("C:/niconico/daily/fin/20090405.mp4").Length > 0);
        }

        [Fact]
        public void RunVirtualDubWritesBothPathsDoubled()
        {
            daily_.RunVirtualDub(@"C:\niconico\daily\20090405\", @"C:\niconico\daily\out.avi", "stubs/tools/VirtualDub", "C:/niconico/template/");
            Assert.Equal("VirtualDub.Open(\"C:\\\\niconico\\\\daily\\\\20090405\\\\script_ranking.avs\");\r\n" +
                "VirtualDub.SaveAVI(\"C:\\\\niconico\\\\daily\\\\out.avi\");\r\n", File.ReadAllText(day_dir_ + "vdscript.vcf"));
        }
    }
}
