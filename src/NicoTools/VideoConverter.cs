/*
 * Turns each video in a rank file into output files by running external tools, and draws one
 * ranking picture per rank. For each video, TranslateVideo builds the shared input arguments from
 * the optional cut list and the source file. It then runs ffmpeg for a silent AVI and a faded WAV,
 * and optionally passes the WAV through wavflt_path. RunTool logs and deletes any output whose
 * tool exits non-zero. Progress goes to the optional delegate set by
 * SetDelegateInformMencWatching.
 */
using System.Collections.Generic;
using System.IO;
using IJLib;
using nicorank;

namespace NicoTools
{
    public class VideoConverter
    {
        public delegate void StringDelegate(string str);

        private MessageOut msgout_;
        /// <summary>
        /// This callback is optional; when it is unset, TranslateVideo skips progress reports.
        /// </summary>
        private StringDelegate inform_menc_watching_;

        public VideoConverter(MessageOut msgout, CancelObject cancel_object)
        {
            msgout_ = msgout;
        }

        public void SetDelegateInformMencWatching(StringDelegate dlg)
        {
            inform_menc_watching_ = dlg;
        }

        // ランクファイルの各動画の flv から、音声なしの avi と wav を作る。
        public void TranslateVideo(TranslatingOption option)
        {
            RankFile rank_file = option.iooption.GetRankFile();
            Dictionary<string, string[]> cut_list = LoadCutList(option.cut_list_name);
            string after_dir = option.trans_after_file_or_dir;
            Directory.CreateDirectory(after_dir);
            for (int i = 0; i < rank_file.Count; i++)
            {
                string id = rank_file[i];
                string flv = option.trans_before_file_or_dir + id + ".flv";
                if (inform_menc_watching_ != null)
                {
                    inform_menc_watching_(id + " を変換しています。(" + (i + 1) + "/" + rank_file.Count + ")");
                }
                if (!File.Exists(flv))
                {
                    msgout_.WriteLine(flv + " がありません。");
                    continue;
                }
                // NicoDaily は cut_start, cut_end に -1 を渡すので、切り出す範囲はカットリストから取る。
                string[] cut;
                // A cut list line of sm1, 10 and 40 separated by tabs gives -ss 10 -to 40 before
                // -i, so only that range of the input is read. A video missing from the list is
                // converted whole.
                string input = (cut_list.TryGetValue(id, out cut) ? "-ss " + cut[1] + " -to " + cut[2] + " " : "") +
                    "-i " + Quote(flv) + " ";

                string avi = after_dir + id + ".avi";
                // An existing output is kept unless is_overwrite is set.
                if (option.is_flv_to_avi && (option.is_overwrite || !File.Exists(avi)))
                {
                    string filter = "scale=" + option.changing_width + ":" + option.changing_height;
                    if (option.is_fix_aspect)
                    {
                        // Keeps the aspect ratio by shrinking to fit, then pads to the full size,
                        // centred. For example, 640x360 into 512x384 scales to 512x288 and adds 48
                        // rows above and below.
                        filter += ":force_original_aspect_ratio=decrease:force_divisible_by=2,pad=" +
                            option.changing_width + ":" + option.changing_height + ":(ow-iw)/2:(oh-ih)/2";
                    }
                    string rate = option.is_high_framerate_change ? " -r " + option.frame_rate : "";
                    // -an drops the audio, setsar=1 keeps pixels square after the resize, and the
                    // video is encoded as MJPEG.
                    RunTool(option, option.app_path.ffmpeg_path, "-y " + input + "-an -vf " + filter +
                        ",setsar=1" + rate + " -c:v mjpeg -q:v 3 " + Quote(avi), avi);
                }

                string wav = after_dir + id + ".wav";
                if (option.is_flv_to_wav && (option.is_overwrite || !File.Exists(wav)))
                {
                    // フェードアウトは逆再生してフェードインをかけ、もう一度逆再生する（長さが要らない）。
                    string pre_wav = option.is_normalize ? after_dir + id + "_pre.wav" : wav;
                    bool is_done = RunTool(option, option.app_path.ffmpeg_path, "-y " + input +
                        "-vn -af afade=t=in:d=" + option.fadein + ",areverse,afade=t=in:d=" + option.fadeout +
                        ",areverse -c:a pcm_s16le -ar 44100 -ac 2 " + Quote(pre_wav), pre_wav);
                    // The second step runs only after ffmpeg succeeded, because on failure RunTool
                    // has already deleted the pre file.
                    if (is_done && option.is_normalize)
                    {
                        RunTool(option, option.app_path.wavflt_path, Quote(pre_wav) + " " + Quote(wav), wav);
                        File.Delete(pre_wav);
                    }
                }
            }
        }

        // 1 位から順に rank_pic_dir + 順位 + ".png" を描く。
        public void DrawRankPic(InputOutputOption iooption, string layout_path, string rank_pic_dir)
        {
            RankFile rank_file = iooption.GetRankFile();
            Layout layout = new Layout(IJFile.Read(layout_path));
            // 日刊の得点計算（NicoDaily の ranking_method_for_daily_ と同じ）
            RankingMethod method = new RankingMethod(HoseiKind.Vocaran, SortKind.Point, 20);
            for (int i = 0; i < rank_file.Count; i++)
            {
                Video video = rank_file.GetVideo(i);
                // The picture text is one tab-separated line: rank, title, comma-grouped score,
                // view, res, mylist, submit time, video ID, then user texts 2 and 3.
                string text = string.Join("\t", (i + 1).ToString(), video.title,
                    IJStringUtil.ToStringWithComma(video.point.CalcScore(method)),
                    video.point.view.ToString(), video.point.res.ToString(), video.point.mylist.ToString(),
                    video.submit_date.ToString("yyyy/MM/dd HH:mm:ss"), video.video_id,
                    video.GetUserText(2), video.GetUserText(3));
                // rank_pic_dir is used as a plain prefix, so it needs a trailing separator; rank 1
                // gives 1.png.
                layout.SaveOneOfPicture(rank_pic_dir + (i + 1) + ".png", text);
            }
        }

        private static Dictionary<string, string[]> LoadCutList(string path)
        {
            Dictionary<string, string[]> cut_list = new Dictionary<string, string[]>();
            if (File.Exists(path))
            {
                foreach (string line in IJStringUtil.SplitWithCRLF(IJFile.Read(path)))
                {
                    string[] fields = line.Split('\t');
                    // Keyed by the first field, so a later line for the same ID replaces an
                    // earlier one. The whole field array is kept, and TranslateVideo reads fields
                    // 1 and 2 as the start and end.
                    cut_list[fields[0]] = fields;
                }
            }
            return cut_list;
        }

        // 失敗したときは作りかけの出力を消す。
        private bool RunTool(TranslatingOption option, string path, string arguments, string output)
        {
            // Exit code 0 counts as success; the window flag passed is the inverse of
            // is_window_show.
            if (IJProcess.RunProcessAndWaitForExit(path, arguments, !option.is_window_show) == 0)
            {
                return true;
            }
            msgout_.WriteLine(output + " を作成できませんでした。");
            File.Delete(output);
            return false;
        }

        private static string Quote(string path)
        {
            // Backslashes become forward slashes, and the path is wrapped in double quotes so that
            // spaces survive on the command line.
            return "\"" + path.Replace('\\', '/') + "\"";
        }
    }
}
