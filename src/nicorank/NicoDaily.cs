/*
 * Drives a daily ranking of niconico videos, from collecting candidates to a finished mp4. Each
 * day is keyed by start_time_, which is always 20:00 of one calendar day. Every stage reads and
 * writes files under GetDailyDir and at locations loaded from a tab-separated key/value config
 * into path_. The preparation stage (SumupForPrepare or ReSumupForPrepare) downloads ranking pages
 * and searches tags; MakeCandidateVer30 then writes the candidate files, and MakeRankingVer30
 * turns them into the rank file. Sumup refetches the candidates, saves the rank file, adds it to
 * the result list and moves start_time_ to the next day, and Run then downloads, converts, draws,
 * scripts and encodes through EncodeForDaily. Progress goes to the form and to DailyControl
 * callbacks, and the shared cancel object supplies the waits between network requests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using NicoTools;
using IJLib;

namespace nicorank
{
    /// <summary>
    /// Holds one day's state: start_time_ selects the folder and the time windows, and path_ maps
    /// config keys to paths. The managers built in the constructor share one network, one form and
    /// one cancel object.
    /// </summary>
    public class NicoDaily
    {
        private NicoNetwork niconico_network_ = new NicoNetwork();
        private IJNetwork niconico_mylist_network_ = new IJNetwork();
        /// <summary>
        /// Assigned only through SetStartTime, so it always holds 20:00 on some day. Its date part
        /// names the daily folder and anchors every time window in this class.
        /// </summary>
        private DateTime start_time_;
        private DailyControl control_;
        private FormMain form_;
        private NicoNetworkManager nico_download_;
        private VideoConverter video_translater_;
        private NicoListManager nico_list_manager_;
        private NicoMylist nico_mylist_;
        private NicoTagManager tag_manager_;
        private NicoCommentManager comment_manager_;
        private MessageOut msgout_;
        private CancelObject cancel_object_;
        /// <summary>
        /// Maps config keys to paths and is filled by LoadDailyPath. A key missing from the file
        /// throws KeyNotFoundException at its first lookup, not at load time.
        /// </summary>
        private Dictionary<string, string> path_ = new Dictionary<string, string>();
        private CutList cut_list_ = new CutList();
        public DownloadKind download_kind_for_daily_ = new DownloadKind();
        public RankingMethod ranking_method_for_daily_;
        /// <summary>
        /// Loaded lazily by LoadCustomFormatForDaily. Read it through GetCustomFormatForDaily,
        /// which loads it on first use.
        /// </summary>
        public RankFileCustomFormat custom_format_for_daily_ = null; //<-必ずこれを使って
        /// <summary>
        /// Minutes subtracted from start_time_ by GetPreStartTime: 20:00 gives 19:00.
        /// </summary>
        private const int pre_minute = 60;

        /// <summary>
        /// Every helper receives the same network, form and cancel object, so one cancel stops
        /// downloads, conversions and tag and comment work alike. LoadDailyPath must run before the
        /// ranking method is built, because the ranking method reads path_["filter_path"]. Swapping
        /// those two steps throws KeyNotFoundException.
        /// </summary>
        public NicoDaily(NicoNetwork network, CancelObject cancel_object, FormMain form, DailyControl control)
        {
            this.niconico_network_ = network;
            this.msgout_ = form;
            this.cancel_object_ = cancel_object;
            this.control_ = control;
            this.form_ = form;
            nico_download_ = new NicoNetworkManager(network, form_, cancel_object_);
            video_translater_ = new VideoConverter(form_, cancel_object_);
            nico_list_manager_ = new NicoListManager(form_);
            nico_mylist_ = new NicoMylist(network, form_, cancel_object_);
            tag_manager_ = new NicoTagManager(network, form_, cancel_object_);
            comment_manager_ = new NicoCommentManager(network, form_, cancel_object_);
            nico_download_.SetDelegateSetDownloadInfo(new NicoNetworkManager.StringDelegate(form_.SetDownloadInfo));
            video_translater_.SetDelegateInformMencWatching(new VideoConverter.StringDelegate(control_.InformMencWatching));
            // Sets today's date at 20:00, whatever the current time is. Callers move to another
            // day with SetStartTime.
            SetStartTime(DateTime.Now);

            this.download_kind_for_daily_.SetDuration(false, false, false, true, false);
            this.download_kind_for_daily_.SetCategory(true, true, false, false);
            this.download_kind_for_daily_.SetFormatRss();

            LoadDailyPath();
            ranking_method_for_daily_ = new RankingMethod(HoseiKind.Vocaran, SortKind.Point, 20, true, path_["filter_path"], false);
        }

        /// <summary>
        /// Reads a fixed config file whose lines are key, tab, value; any text after a second tab
        /// is ignored. Dictionary.Add throws on a repeated key, and a line with no tab makes
        /// temp[1] throw IndexOutOfRangeException, so the file must hold exactly one pair per line.
        /// </summary>
        private void LoadDailyPath()
        {
            const string name = @"C:\niconico\config\daily_path.txt";
            string[] lines = IJStringUtil.SplitWithCRLF(IJFile.Read(name));
            foreach (string line in lines)
            {
                string[] temp = line.Split('\t');
                path_.Add(temp[0], temp[1]);
            }
        }
        /// <summary>
        /// Replaces %%date8%% with the start date as an eight-digit yyyyMMdd string. Callers append
        /// bare file names such as "getthumbinfo.txt" to the result, so the configured
        /// rank_file_dir must end with a path separator.
        /// </summary>
        public string GetDailyDir()
        {
            return path_["rank_file_dir"].Replace("%%date8%%", start_time_.ToString("yyyyMMdd"));
        }
        /// <summary>
        /// Keeps only the calendar date and fixes the time at 20:00. A call at 00:30 therefore
        /// selects the new day's 20:00, not the previous evening's.
        /// </summary>
        public void SetStartTime(DateTime start_time)
        {
            start_time_ = new DateTime(start_time.Year, start_time.Month, start_time.Day, 20, 00, 00);
        }
        public DateTime GetStartTime()
        {
            return this.start_time_;
        }
        public DateTime GetPreStartTime()
        {
            return this.start_time_.AddMinutes(-pre_minute);
        }
        /// <summary>
        /// Fourteen hours before start: 20:00 gives 06:00 of the same day.
        /// </summary>
        public DateTime GetPreDlTime()
        {
            return this.start_time_.AddHours(-14);
        }
        /// <summary>
        /// 05:00 of the start day, fifteen hours before start_time_.
        /// </summary>
        public DateTime GetStartNewsTime()
        {
            return new DateTime(start_time_.Year, start_time_.Month, start_time_.Day, 05, 0, 0);
        }
        public DateTime GetUploadTime()
        {
            // 20:50 of the start day, fifty minutes after start_time_.
            return new DateTime(start_time_.Year, start_time_.Month, start_time_.Day, 20, 50, 0);
        }

        /// <summary>
        /// Reads the format file once, and later calls keep the cached object even if the file
        /// changes. The same text is passed as both constructor arguments.
        /// </summary>
        public void LoadCustomFormatForDaily()
        {
            if (this.custom_format_for_daily_ == null)
            {
                string format = IJFile.Read(path_["custom_format_path"]);
                this.custom_format_for_daily_ = new RankFileCustomFormat(format, format);
            }
        }
        public RankFileCustomFormat GetCustomFormatForDaily()
        {
            this.LoadCustomFormatForDaily();
            return this.custom_format_for_daily_;
        }

        /// <summary>
        /// Preparation stage: downloads the ranking pages, writes the tag-search file, builds the
        /// candidate files and saves rank_file_name from them, then optionally downloads and
        /// converts the videos. Errors are shown and logged rather than thrown. control_ is told
        /// the stage is done only when is_dl_flv is false. With true, RunForPrepare is called with
        /// false, so neither done notification is sent.
        /// </summary>
        public void SumupForPrepare(NicoPathManager path_mgr, string username, string password, bool is_dl_flv)
        {
            try
            {
                // Returns the folder the ranking pages were saved into; MakeCandidateVer30 parses
                // that folder below.
                string ranking_dir_name = nico_download_.DownloadRanking(download_kind_for_daily_, path_["rank_dl_dir"]);
                // The tag search writes to the daily folder's rank_file_tag_name file, and
                // MakeCandidateVer30 reads that file back a few lines later, so the search must
                // run first.
                InputOutputOption iooption = new InputOutputOption("",
                    this.GetDailyDir() + path_["rank_file_tag_name"],
                    GetCustomFormatForDaily());

                RankingResultList ranking_result = new RankingResultList();
                ranking_result.Load(path_["result_list_path"]);

                niconico_network_.CheckAndLoginNiconico(username, password);
                // This method is used only for the tag search. The saved files use
                // ranking_method_for_daily_, which also carries the filter path.
                RankingMethod ranking_method = new RankingMethod(HoseiKind.Vocaran, SortKind.Point, 20);

                // マニアックタグをサーチ
                nico_download_.MakeListAndWriteBySearchTag(iooption, GetSearchingTagOptionForDaily(), ranking_method);

                Filter filter = new Filter();
                filter.Parse(IJFile.Read(path_["filter_path"]));

                MakeCandidateVer30(ranking_result, new RankFile(GetDailyDir() + path_["rank_file_tag_name"],
                    GetCustomFormatForDaily()), ranking_dir_name, filter);
                // ↓
                // rank_file_pre_name
                // rank_file_original_pre_name
                // rank_file_pre_filter_ok_name
                // rank_file_pre_filter_ng_name
                // rank_file_original_pre_filter_ok_name
                // rank_file_original_pre_filter_ng_name

                // MakeRankingのほうは、getthumbinfoもタグだけからくる。この結果はnicorank_list.txtには保存しない。

                RankFile part2 = MakeRankingVer30(ranking_result);  // <--全部含まれる。
                // DoEffect runs in place on each chosen entry before the save. The earlier
                // IsThrough checks are what decide which entries are chosen.
                for (int i = 0; i < part2.Count; i++)
                {
                    Video video = part2.GetVideo(i);
                    filter.DoEffect(video);
                }

                // rank.txtに保存
                part2.Save(GetDailyDir() + path_["rank_file_name"], ranking_method_for_daily_);

                // RunForPrepare reads back the rank file saved just above, so it must follow the
                // save.
                if (is_dl_flv)
                {
                    RunForPrepare(username, password, false);
                }
            }
            catch (Exception e)
            {
                // Any failure from the download through the save lands here. The short message
                // goes to the form, the full exception details go to the log, and the method
                // returns normally.
                msgout_.Write("集計エラー：" + e.Message + "\r\n");
                IJLog.Writeln("エラー\r\n" +
                    "---メッセージ\r\n" + e.Message + "\r\n" +
                    "---ソース\r\n" + e.Source + "\r\n" +
                    "---スタックトレース\r\n" + e.StackTrace + "\r\n" +
                    "---ターゲット\r\n" + e.TargetSite + "\r\n" +
                    "---文字列\r\n" + e.ToString());

            }
            finally
            {
                if (!is_dl_flv)
                {
                    control_.InformDoneSumupPre();
                }
            }
        }

        /// <summary>
        /// Repeats the candidate and ranking steps on pages that are already downloaded, then
        /// downloads and converts the videos. Unlike SumupForPrepare it has no catch, so exceptions
        /// reach the caller, and it sends no done notification.
        /// </summary>
        public void ReSumupForPrepare(string username, string password)
        {
            string ranking_dir_name = path_["rank_dl_dir"];
            string[] dirs = Directory.GetDirectories(ranking_dir_name);
            // Takes the last directory in the returned array whose name starts with the start
            // date. If none matches, ranking_dir_name stays the base rank_dl_dir.
            for (int i = dirs.Length - 1; i >= 0; i--)
            {
                if (Path.GetFileName(dirs[i]).StartsWith(start_time_.ToString("yyyyMMdd")))
                {
                    ranking_dir_name = dirs[i];
                    break;
                }
            }

            RankingResultList ranking_result = new RankingResultList();
            ranking_result.Load(path_["result_list_path"]);

            Filter filter = new Filter();
            filter.Parse(IJFile.Read(path_["filter_path"]));

            MakeCandidateVer30(ranking_result, new RankFile(GetDailyDir() + path_["rank_file_tag_name"],
                this.GetCustomFormatForDaily()), ranking_dir_name, filter);

            RankFile part2 = MakeRankingVer30(ranking_result);  // <--全部含まれる。

            part2.Save(GetDailyDir() + path_["rank_file_name"], ranking_method_for_daily_);

            RunForPrepare(username, password, false);

        }

        /// <summary>
        /// Downloads the videos listed in the saved rank file and converts them with the daily
        /// options. control_ hears about completion only when is_informing_done is true.
        /// </summary>
        public void RunForPrepare(string username, string password, bool is_informing_done)
        {
            RankFile rank = new RankFile(GetDailyDir() + path_["rank_file_name"], this.GetCustomFormatForDaily());
            niconico_network_.CheckAndLoginNiconico(username, password);
            nico_download_.DownloadFlv(new InputRankFile(rank), "30-40", path_["flv_dl_dir"], false);
            video_translater_.TranslateVideo(
                GetFFmpegOptionForDaily(rank));
            if (is_informing_done)
            {
                control_.InformDoneRunPre();
            }
        }


        /// <summary>
        /// Main daily tally. UpdateRankingVer30 refetches the candidates and picks the ranking, PV
        /// details are optionally merged in, and each entry gets the filter's effect. The result is
        /// saved as the rank file and added to the result list under start_time_. The finally block
        /// moves start_time_ one day forward even after a caught error, so after any Sumup,
        /// GetDailyDir and every time window refer to the next day.
        /// </summary>
        public void Sumup(bool is_adding_pv, List<string> pv_list, NicoPathManager path_mgr, string username, string password)
        {
            try
            {
                RankingResultList ranking_result = new RankingResultList();
                ranking_result.Load(path_["result_list_path"]);
                niconico_network_.CheckAndLoginNiconico(username, password);
                Filter filter = new Filter();
                filter.Parse(IJFile.Read(path_["filter_path"]));
                msgout_.Write("ランキングデータの更新を開始します。\r\n");
                RankFile part2 = UpdateRankingVer30(ranking_result, filter);
                msgout_.Write("ランキングデータの更新を終了します。\r\n");

                if (is_adding_pv)
                {
                    // Runs before the filter effects and the save, so whatever GetDetailInfo
                    // changes in part2 is what gets saved.
                    nico_download_.GetDetailInfo(pv_list, new InputRankFile(part2), true, ranking_method_for_daily_, "0.3-0.5");
                }

                for (int i = 0; i < part2.Count; i++)
                {
                    Video video = part2.GetVideo(i);
                    filter.DoEffect(video);
                }
                part2.Save(GetDailyDir() + path_["rank_file_name"], ranking_method_for_daily_);
                // The result list is updated only after the rank file is saved, so a failing save
                // leaves the result list on disk untouched.
                ranking_result.AddAll(part2, start_time_);
                ranking_result.Save(path_["result_list_path"]);
            }
            catch (Exception e)
            {
                msgout_.Write("集計エラー：" + e.Message + "\r\n");
                IJLog.Writeln("エラー\r\n" +
                    "---メッセージ\r\n" + e.Message + "\r\n" +
                    "---ソース\r\n" + e.Source + "\r\n" +
                    "---スタックトレース\r\n" + e.StackTrace + "\r\n" +
                    "---ターゲット\r\n" + e.TargetSite + "\r\n" +
                    "---文字列\r\n" + e.ToString());

            }
            finally
            {
                // This runs in finally, so a failed tally still advances the day. To redo a day,
                // call SetStartTime with that day first.
                this.SetStartTime(start_time_.AddDays(1));
                control_.InformDoneSumup(start_time_);

            }
        }
        public void RemakeAfterUp(bool is_adding_pv, List<string> pv_list, NicoPathManager path_mgr, string username, string password)
        {
             

        }
        /// <summary>
        /// Rebuilds the ranking from the getthumbinfo files written by UpdateRankingVer30,
        /// filtering each entry again. It saves the result as rank2.txt beside them and touches
        /// neither rank_file_name nor the result list. It reads from the folder for the current
        /// start_time_, which Sumup has already moved to the next day.
        /// </summary>
        public void RemakeRankAfterSumup()
        {
            RankingResultList ranking_result = new RankingResultList();
            ranking_result.Load(path_["result_list_path"]);

            Filter filter = new Filter();
            filter.Parse(IJFile.Read(path_["filter_path"]));

            RankFile getthumbinfo = new RankFile(GetDailyDir() + @"getthumbinfo.txt",
                this.GetCustomFormatForDaily());
            List<Video> video_list = new List<Video>();
            for (int i = 0; i < getthumbinfo.Count; i++)
            {
                if (filter.IsThrough(getthumbinfo.GetVideo(i)))
                {
                    video_list.Add(getthumbinfo.GetVideo(i));
                }
            }

            RankFile getthumbinfo_ori = new RankFile(GetDailyDir() + @"getthumbinfo_ori.txt",
                this.GetCustomFormatForDaily());
            List<Video> video_original_list = new List<Video>();
            for (int i = 0; i < getthumbinfo_ori.Count; i++)
            {
                if (filter.IsThrough(getthumbinfo_ori.GetVideo(i)))
                {
                    video_original_list.Add(getthumbinfo_ori.GetVideo(i));
                }
            }
            // Works on the lists already refetched; the only network call left is the thumb-info
            // lookup inside MakeRankingVer30.
            RankFile part2 = MakeRankingVer30(ranking_result, video_list, video_original_list);  // <--全部含まれる。

            // rank2.txtに保存
            part2.Save(GetDailyDir() + @"rank2.txt", ranking_method_for_daily_);
            msgout_.Write("再集計しました。");
        }
        /// <summary>
        /// Uses its own connection: cookies are cleared, a login request is posted, and after a
        /// 3000 wait a removal request for video_id is posted.
        /// </summary>
        private void DeleteMylistDaily(string video_id)
        {
            niconico_mylist_network_.ClearCookie();
            niconico_mylist_network_.PostAndReadFromWebUTF8(
              "https://secure.nicovideo.jp/secure/login?site=niconico",
              "mail=user@mail.example&password=YOUR_PASSWORD");
            cancel_object_.Wait(3000);
            niconico_mylist_network_.PostAndReadFromWebUTF8(
                "http://www.nicovideo.jp/mylist/5024496",
                "mylist=remove&mylist_id=" + video_id + "&ajax=1");


        }

        /// <summary>
        /// Registers the current rank file in the result list again for start_time_, then runs the
        /// production steps. Remove is called with the same time before AddAll. The list is saved
        /// before Run starts, so a failure in Run leaves the updated list on disk.
        /// </summary>
        public void Remake(bool is_adding_pv, List<string> pv_list,
            NicoPathManager path_mgr, string username, string password)
        {

            RankFile rank = new RankFile(GetDailyDir() + path_["rank_file_name"], GetCustomFormatForDaily());
            RankingResultList ranking_result = new RankingResultList();
            ranking_result.Load(path_["result_list_path"]);
            ranking_result.Remove(start_time_);
            ranking_result.AddAll(rank, start_time_);
            ranking_result.Save(path_["result_list_path"]);
            Run(is_adding_pv, pv_list, username, password);
        }
        /// <summary>
        /// Production stage for start_time_'s rank file: download and convert the videos, verify
        /// the converted files, draw the rank pictures and headline images, generate the script and
        /// upload text, then encode. Each step reads files the previous step wrote, so the order
        /// must stay. An exception stops every later step. The token file is deleted first and
        /// written only at the end of EncodeForDaily, so its presence after Run marks a completed
        /// encode.
        /// </summary>
        public void Run(bool is_adding_pv, List<string> pv_list, string username, string password)
        {
            string token_path = path_["token_path"];
            if (File.Exists(token_path))
            {
                File.Delete(token_path);
            }


            // Picture folder for the day, built the same way as GetDailyDir but from rank_pic_dir.
            string rank_pic_dir = path_["rank_pic_dir"].Replace("%%date8%%", start_time_.ToString("yyyyMMdd"));

            RankFile rank = new RankFile(GetDailyDir() + path_["rank_file_name"], this.GetCustomFormatForDaily());
            RankingResultList ranking_result = new RankingResultList();
            ranking_result.Load(path_["result_list_path"]);

            niconico_network_.CheckAndLoginNiconico(username, password);
            nico_download_.DownloadFlv(new InputRankFile(rank), "30-40", path_["flv_dl_dir"], false);

            video_translater_.TranslateVideo(
                GetFFmpegOptionForDaily(rank));

            // CheckFiles returns an empty string only when every converted avi and wav exists and
            // is at least 10000 bytes. Otherwise nothing after the conversion runs.
            string check = CheckFiles(rank);
            if (check != "") throw new Exception("ファイルが存在しません。");

            InputOutputOption iooption = new InputOutputOption(true, false, GetCustomFormatForDaily());
            iooption.SetInputPath(GetDailyDir() + path_["rank_file_name"]);

            video_translater_.DrawRankPic(iooption, path_["layout_path"], rank_pic_dir);

            // rank.txtの得票数のところ
            int first_rank_point = rank.GetVideo(0).point.CalcScore(ranking_method_for_daily_);
            int eighth_rank_point = rank.GetVideo(7).point.CalcScore(ranking_method_for_daily_);
            int eighth_rank_his = ranking_result.GetHistoryRank(8, eighth_rank_point, ranking_method_for_daily_);
            int first_rank_his = ranking_result.GetHistoryRank(1, first_rank_point, ranking_method_for_daily_);
            int all_day_highest = ranking_result.GetAllDays();
            // Subtracts the eight ranked entries and four more from the count. A rank file of 20
            // entries gives 8.
            int num_of_original = rank.Count - 8 - 4;

            // 画像生成
            MakePicture(rank_pic_dir, eighth_rank_point, eighth_rank_his,
                first_rank_point, first_rank_his, all_day_highest, num_of_original);

            // アップロード文生成
            string tejun_path = this.GetDailyDir() + "tejun.txt";
            AvisynthScriptGenerator generator = new AvisynthScriptGenerator();
            // A tejun.txt in the daily folder takes precedence over the configured default, so one
            // day's procedure can change without editing the config.
            string avs = generator.GenerateScriptWithPath(
                File.Exists(tejun_path) ? tejun_path : path_["tejun_path"],
                GetDailyDir() + path_["rank_file_name"]);


            // EncodeForDaily feeds this exact file to ffmpeg and x264, so it must be written
            // before encoding.
            IJFile.Write(this.GetDailyDir() + "script_ranking.avs", avs);

            MakeDailyUploadText(rank, rank_pic_dir);
            EncodeForDaily();
        }
        /// <summary>
        /// Lists every converted file that is missing or smaller than 10000 bytes, one per
        /// CRLF-ended line, with rank_file[i] as the base name. An empty result means all files are
        /// present. A rank file of 20 entries means 40 files are checked.
        /// </summary>
        public string CheckFiles(RankFile rank_file)
        {
            StringBuilder message = new StringBuilder();

            for (int i = 0; i < rank_file.Count; i++)
            {
                string avi = path_["trans_after_dir"] + rank_file[i] + ".avi";
                string wav = path_["trans_after_dir"] + rank_file[i] + ".wav";

                FileInfo avi_info = new FileInfo(avi);
                FileInfo wav_info = new FileInfo(wav);

                if (!avi_info.Exists || avi_info.Length < 10000) message.Append(avi + "\r\n");
                if (!wav_info.Exists || wav_info.Length < 10000) message.Append(wav + "\r\n");
            }

            return message.ToString();
        }
        /// <summary>
        /// Encodes the generated script into the day's mp4 in six external runs. ffmpeg renders the
        /// audio to 16-bit 44.1 kHz stereo PCM, and neroAacEnc compresses it to 64 kbit/s HE-AAC in
        /// two passes. x264 runs three times at 175 kbit/s, and MP4Box muxes the video at 24 fps
        /// with the audio. Any non-zero exit code throws a plain "error" exception and stops the
        /// chain. On success, a token file is written and control_ is told about the next day.
        /// </summary>
        public void EncodeForDaily()
        {
            string wav = path_["temp_dir"] + "audio.wav";
            string m4a = path_["temp_dir"] + "audio.m4a";
            string stat = path_["temp_dir"] + "x264.stats";
            string x264 = path_["temp_dir"] + "video.x264";
            string out264 = path_["fin_flv_dir"] + start_time_.ToString("yyyyMMdd") + ".mp4";

            // Each output is removed before its tool runs, so no step starts on top of a file left
            // by an earlier run.
            if (File.Exists(wav))
            {
                File.Delete(wav);
            }
            ///エンコード
            msgout_.WriteLine("wav ファイルを作成しています。");
            int exitcode = IJProcess.RunProcessAndWaitForExit(
                path_["ffmpeg_path"],
                "-i \"" + this.GetDailyDir() + "script_ranking.avs\" -vn -acodec pcm_s16le -ar 44100 -ac 2 \"" + wav + "\"", true);
            if (exitcode != 0) throw new Exception("error");
            if (File.Exists(m4a))
            {
                File.Delete(m4a);
            }
            msgout_.WriteLine("m4a ファイルを作成しています。");
            exitcode = IJProcess.RunProcessAndWaitForExit(
                path_["neroaacenc_path"],
                "-br 64000 -2pass -he -if \"" + wav + "\" -of \"" + m4a + "\"", true);
            if (exitcode != 0) throw new Exception("error");

            if (File.Exists(stat)) File.Delete(stat);
            if (File.Exists(x264)) File.Delete(x264);

            msgout_.WriteLine("エンコードしています 1pass");
            // The first pass writes the stats file and discards its video to nul. The three x264
            // runs differ only in pass number and output.
            exitcode = IJProcess.RunProcessAndWaitForExit(path_["x264_path"],
                "--bitrate 175 " +
                "--pass 1 " +
                "--stats \"" + stat + "\" " +
                "--psy-rd 0.25:0 --ipratio 1.6 " +
                "--qpmin 1 --qpstep 16 --scenecut 60 --min-keyint 1 --keyint 300 " +
                "--threads 4 --no-cabac --no-deblock " +
                "--progress --output nul " +
                "\"" + this.GetDailyDir() + "script_ranking.avs" + "\"", true);
            if (exitcode != 0) throw new Exception("error");

            msgout_.WriteLine("エンコードしています 2pass");
            // "--pass 3" reads and rewrites the same stats file, refining it before the final run;
            // its video is discarded too.
            exitcode = IJProcess.RunProcessAndWaitForExit(path_["x264_path"],
                "--bitrate 175 " +
                "--pass 3 " +
                "--stats \"" + stat + "\" " +
                "--psy-rd 0.25:0 --ipratio 1.6 " +
                "--qpmin 1 --qpstep 16 --scenecut 60 --min-keyint 1 --keyint 300 " +
                "--threads 4 --no-cabac --no-deblock " +
                "--progress --output nul " +
                "\"" + this.GetDailyDir() + "script_ranking.avs" + "\"", true);
            if (exitcode != 0) throw new Exception("error");

            msgout_.WriteLine("エンコードしています 3pass");
            // "--pass 2" reads the refined stats, and it is the only run that writes the
            // elementary stream to the x264 file.
            exitcode = IJProcess.RunProcessAndWaitForExit(path_["x264_path"],
                "--bitrate 175 " +
                "--pass 2 " +
                "--stats \"" + stat + "\" " +
                "--psy-rd 0.25:0 --ipratio 1.6 " +
                "--qpmin 1 --qpstep 16 --scenecut 60 --min-keyint 1 --keyint 300 " +
                "--threads 4 --no-cabac --no-deblock " +
                "--progress --output \"" + x264 + "\" " +
                "\"" + this.GetDailyDir() + "script_ranking.avs" + "\"", true);
            if (exitcode != 0) throw new Exception("error");

            if (File.Exists(out264))
                File.Delete(out264);

            msgout_.WriteLine("mp4 を作成しています。");
            // The frame rate given here matches the 24 that GetFFmpegOptionForDaily sets for
            // conversion.
            exitcode = IJProcess.RunProcessAndWaitForExit(
                path_["mp4box_path"], "-add \"" + x264 + "\" -fps 24.0 " + "-add \"" + m4a + "\" -new \"" + out264 + "\"", true);
            if (exitcode != 0) throw new Exception("error");

            msgout_.WriteLine("mp4 を作成しました。");

            // Written only after the mp4 exists; Run deletes this file at its start.
            string token_path = path_["token_path"];
            IJFile.Write(token_path, "dummy");

            // Reports the following day, since start_time_ itself is not advanced here.
            control_.InformDoneUpload(start_time_.AddDays(1));

        }
        /// <summary>
        /// Fills the fixed upload-text template with the start date and the compact video list,
        /// then writes it into the picture folder. No &lt;br /&gt; is inserted.
        /// </summary>
        public void MakeDailyUploadText(RankFile rank_file, string rank_pic_dir)
        {
            string templ = IJFile.Read("C:\\niconico\\project\\ver28\\uploadtext_templ.txt");
            string result = ReplaceSpecial(templ, start_time_, MakeUpVideoList(rank_file), false);

            IJFile.Write(rank_pic_dir + @"uploadtext.txt", result);
        }
        /// <summary>
        /// Year, month and day come from date, while %%daily_number%%, %%yesterday%%,
        /// %%yesterday_video_id%% and %%tomorrow%% always use start_time_. Each of those four is
        /// computed only when its placeholder appears, so the GetPastVideoId file read happens only
        /// when needed.
        /// </summary>
        private string ReplaceSpecial(string str, DateTime date, string list_str, bool is_replacing_br)
        {
            string result = str.Replace("%%year%%", date.Year.ToString()).
                Replace("%%month%%", date.Month.ToString()).
                Replace("%%day%%", date.Day.ToString()).
                Replace("%%list%%", list_str);
            if (is_replacing_br)
            {
                result = result.Replace("\r\n", "<br />\r\n");
            }
            if (result.IndexOf("%%daily_number%%") >= 0)
            {
                // Whole days from a fixed base midnight to start_time_. Because start_time_ is at
                // 20:00, the int cast drops the 20 hours, so consecutive days give consecutive
                // numbers.
                result = result.Replace("%%daily_number%%", ((int)(start_time_ - new DateTime(2008, 2, 10, 0, 0, 0)).TotalDays).ToString());
            }
            DateTime dt = start_time_.AddDays(-1);
            if (result.IndexOf("%%yesterday%%") >= 0)
            {
                // Month/day without leading zeros.
                result = result.Replace("%%yesterday%%", dt.Month.ToString() + @"/" + dt.Day.ToString());
            }
            if (result.IndexOf("%%yesterday_video_id%%") >= 0)
            {
                result = result.Replace("%%yesterday_video_id%%", GetPastVideoId(dt));
            }
            DateTime dt2 = start_time_.AddDays(1);
            if (result.IndexOf("%%tomorrow%%") >= 0)
            {
                result = result.Replace("%%tomorrow%%", dt2.Month.ToString() + @"/" + dt2.Day.ToString());
            }
            return result;
        }
        /// <summary>
        /// Writes places 8 down to 1 as number and id, breaking the line after 5 and after 1. The
        /// following entries get letters, with a break after each sixth letter (i = 13, 19, 25, 31)
        /// unless it is the last entry. Example with 20 entries: "8 … 5" on one line, "4 … 1" on
        /// the next, then a to f, then g to l. The first loop reads indexes 0 to 7 unconditionally.
        /// </summary>
        public string MakeUpVideoList(RankFile rank_file)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 7; i >= 0; i--)
            {
                builder.Append((i + 1).ToString() + " " + rank_file[i] + " ");
                if (i % 4 == 0) builder.Append("\r\n");
            }
            for (int i = 8; i < rank_file.Count && i < 34; i++)
            {
                // Entries 8 to 33 are labelled a to z. This is why the loop stops before 34.
                builder.Append((char)('a' + i - 8));
                builder.Append(" ");
                builder.Append(rank_file[i]);
                builder.Append(" ");
                if (i % 6 == 1 && i < rank_file.Count - 1) builder.Append("\r\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Finds the first line of the video_id_path file that starts with year, tab, month, tab,
        /// day without zero padding, and returns its fourth tab field. Returns "" when no line
        /// matches. A matching line with fewer than four fields throws IndexOutOfRangeException.
        /// </summary>
        private string GetPastVideoId(DateTime dt)
        {
            string[] lines = IJStringUtil.SplitWithCRLF(IJFile.Read(path_["video_id_path"]));
            string dt_str = dt.Year.ToString() + "\t" + dt.Month.ToString() + "\t" + dt.Day.ToString();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith(dt_str))
                {
                    string[] split = lines[i].Split('\t');
                    return split[3];
                }
            }
            return "";
        }

        /// <summary>
        /// CheckFiles and EncodeForDaily depend on these settings: conversion must leave separate
        /// .avi and .wav files in trans_after_dir.
        /// </summary>
        public TranslatingOption GetFFmpegOptionForDaily(RankFile rank_file)
        {
            return new TranslatingOption
            {
                trans_file_kind = TranslatingOption.TransFileKind.RankFile,
                is_flv_to_avi = true, // 中間ファイルとしてaviを使うので必須
                is_avi_include_audio = false, // 必ずfalse
                trans_avi_kind = TransDetailOption.TransAviKind.Normal,
                is_flv_to_wav = true, // 暫定的にtrue
                is_flv_to_mp3 = false, // 暫定的にfalse
                is_flv_to_png = false,
                is_flv_to_detail = false,
                fadein = 1, // 暫定
                fadeout = 2, // 暫定
                is_normalize = true, // 暫定
                changing_width = 416,
                changing_height = 312,
                is_fix_aspect = true,
                is_framerate_change = false,
                is_high_framerate_change = true,  // 重要！ 30->24
                frame_rate = "24", // 暫定
                cut_start = -1, // もらった
                cut_end = -1, // もらった
                cut_list_name = path_["cut_list_path"],
                is_only_sm = false,
                is_only_nm = false,
                is_window_show = false,
                is_overwrite = false,
                trans_before_file_or_dir = path_["trans_before_dir"], //もらった
                trans_after_file_or_dir = path_["trans_after_dir"], //もらった
                app_path = new FFmpegAppPath(path_["ffmpeg_path"], path_["wavflt_path"]),
                iooption = new InputRankFile(rank_file)
            };
        }
        /// <summary>
        /// Renders five images into the picture folder, each from a layout file and one
        /// tab-separated text. The title gets the two-digit year, month and day. op2 gets the
        /// eighth-place score, its history rank and the day count. op3 and op5 get the same for
        /// first place, and op4 gets the original count.
        /// </summary>
        public void MakePicture(string rank_pic_dir, int eighth_rank_point, int eighth_his_rank, int first_rank_point, int first_his_rank, int all_his_rank, int num_of_original)
        {
            string title;
            Layout layout;

            title = (start_time_.Year - 2000).ToString("00") + "\t" + start_time_.Month.ToString("00") + "\t" + start_time_.Day.ToString("00");
            layout = new Layout(IJFile.Read(@"C:\niconico\template\layout\layout_title.txt"));
            layout.SaveOneOfPicture(rank_pic_dir + @"title.png", title);


            string op1 = IJStringUtil.ToStringWithComma(eighth_rank_point) + "\t" +
                eighth_his_rank.ToString() + "\t" + all_his_rank.ToString();

            string op2 = IJStringUtil.ToStringWithComma(first_rank_point) + "\t" +
                first_his_rank.ToString() + "\t" + all_his_rank.ToString();

            layout = new Layout(IJFile.Read(@"C:\niconico\project\ver28\layout_op2.txt"));
            layout.SaveOneOfPicture(rank_pic_dir + @"op2.png", op1);

            layout = new Layout(IJFile.Read(@"C:\niconico\project\ver28\layout_op3.txt"));
            layout.SaveOneOfPicture(rank_pic_dir + @"op3.png", op2);

            layout = new Layout(IJFile.Read(@"C:\niconico\project\ver28\layout_op4.txt"));
            layout.SaveOneOfPicture(rank_pic_dir + @"op4.png", num_of_original.ToString());

            layout = new Layout(IJFile.Read(@"C:\niconico\project\ver28\layout_op5.txt"));
            layout.SaveOneOfPicture(rank_pic_dir + @"op5.png", op2);

        }

        /// <summary>
        /// Fills a script template with the doubled-backslash input and output paths and writes it
        /// as vdscript.vcf in the picture folder. It then runs the given executable on that script
        /// and waits for it to exit.
        /// </summary>
        public void RunVirtualDub(string rank_pic_dir, string generated_avi_path,
        string vdm_path, string template_dir)
        {
            string tempfile = rank_pic_dir + @"vdscript.vcf";
            string inputfile = rank_pic_dir + @"script_ranking.avs";
            inputfile = inputfile.Replace(@"\", @"\\");
            generated_avi_path = generated_avi_path.Replace(@"\", @"\\");
            string templ_vdm = IJFile.Read(template_dir + @"vdscript_templ.vcf");
            templ_vdm = templ_vdm.Replace("%%inputfile%%", inputfile).Replace("%%outputfile%%", generated_avi_path);
            IJFile.Write(tempfile, templ_vdm);
            IJProcess.RunProcessAndWaitForExit(vdm_path, string.Format(@"/min /s ""{0}"" /x", tempfile),
                false);
        }

        /// <summary>
        /// Builds the candidate lists from the tag-search file and the downloaded ranking pages,
        /// and saves six files under the daily folder. Candidates must be submitted at most seven
        /// days before start_time_, pass the filters, and be counted by the result list in part 1
        /// for this start time. Each candidate's past part-1 point sum is subtracted from its
        /// points. Videos whose titles fail the title filter are refetched one at a time to get
        /// their tags.
        /// </summary>
        public void MakeCandidateVer30(RankingResultList ranking_result,
            RankFile rank_tag_file, string ranking_dir_name, Filter filter)
        {
            // Parsed by total points. Entries already taken from the tag file are skipped below by
            // video id, so the tag file's data wins for duplicates.
            List<Video> ranking_video_list = NicoListManager.ParseRanking(ranking_dir_name, this.start_time_, NicoListManager.ParseRankingKind.TotalPoint);
            List<Video> video_list = new List<Video>();

            for (int i = 0; i < rank_tag_file.Count; i++)
            {
                Video video = rank_tag_file.GetVideo(i);
                TimeSpan span = this.start_time_ - video.submit_date;
                // The span is measured from 20:00 on the start day, so seven days means anything
                // submitted since 20:00 one week earlier.
                if (span.TotalDays <= 7.0
                    && filter.IsThrough(video))
                {
                    // < 7日だったらピックアップ。
                    video_list.Add(video);
                }
            }

            Filter filter_for_title = new Filter();
            filter_for_title.Parse(IJFile.Read(@"C:\niconico\config\daily_filter_title.txt"));
            for (int i = 0; i < ranking_video_list.Count; i++)
            {
                Video video = ranking_video_list[i];
                if (RankFile.SearchVideo(video_list, video.video_id) < 0)
                {
                    if ((this.start_time_ - video.submit_date).TotalDays <= 7.0
                         && filter_for_title.IsThrough(video)  //タイトルチェック
                         && filter.IsThrough(video)) // あとでフィルターかけるけど動画情報要るからここでもやっとく
                    {
                        video_list.Add(video);
                    }
                }
            }
       
            // rank_tagのうち、VOCALOIDランキングにないものは消す。
            // VOCALOIDランキングRRの書かれた時刻は消す。
            for (int i = video_list.Count - 1; i >= 0; i--)
            {
                Video video = video_list[i];
                if (!ranking_result.IsRankInPart1(video.video_id, this.start_time_))
                {
                    video_list.RemoveAt(i);
                }
                else
                {
                    video.point -= ranking_result.GetPastSumOfPointInPart1(video.video_id);
                }
            }
            // Sorted before the caps below apply, so the 200 and 150 limits keep the
            // highest-ranked candidates.
            video_list.Sort(ranking_method_for_daily_.GetComparer());
            RankFile rank_file = new RankFile(video_list, GetCustomFormatForDaily());
            rank_file.Save(GetDailyDir() + path_["rank_file_pre_name"],
                 ranking_method_for_daily_);

            // タイトルにOriginal or PVがあるもの
            List<Video> original_list = new List<Video>();
            for (int i = 0; i < video_list.Count; i++)
            {
                if (DailyConstant.IsOriginal(video_list[i].title)
                    || IJStringUtil.IndexOfIgnoreCase(video_list[i].title, "PV") >= 0)
                {
                    original_list.Add(video_list[i]);
                }
            }
            RankFile rank_file_original_pre = new RankFile(original_list, GetCustomFormatForDaily());
            rank_file_original_pre.Save(GetDailyDir() + path_["rank_file_original_pre_name"], ranking_method_for_daily_);

            // CheckTag and CheckTagAndLocked skip the first line of this file.
            string[] ok_word_list = IJStringUtil.SplitWithCRLF(IJFile.Read(@"C:\niconico\config\daily_tag_list.txt"));

            List<Video> for_width_list = new List<Video>();
            List<Video> for_width_original_list = new List<Video>();
            List<Video> for_width_ng_list = new List<Video>();
            List<Video> for_width_original_ng_list = new List<Video>();

            // Stops after 200 accepted entries. Entries sent to the NG list or reported deleted do
            // not count toward the cap, so more than 200 may be examined and fetched.
            for (int i = 0; i < video_list.Count; i++)
            {
                if (for_width_list.Count >= 200)
                {
                    break;
                }
                if (filter_for_title.IsThrough(video_list[i]))
                {
                    for_width_list.Add(video_list[i]);
                }
                else
                {
                    //取れるビデオ情報はここまで。
                    Video temp = NicoUtil.GetVideo(niconico_network_, video_list[i].video_id, cancel_object_, msgout_);
                    // Waits a random 200 to 400 through the cancel object between fetches.
                    cancel_object_.Wait(200, 400);

                    if (!temp.IsStatusOK())
                    {
                        msgout_.Write(video_list[i].video_id + "は削除されたようです。\r\n");
                    }
                    else
                    {
                        // Replacing the entry lets the originals pass below reuse the fetched tags
                        // instead of fetching again.
                        video_list[i] = temp;

                        if (CheckTagAndLocked(temp, ok_word_list))
                        {
                            for_width_list.Add(temp);
                        }
                        else if (CheckDescription(temp) && CheckTag(temp, ok_word_list))
                        {
                            for_width_list.Add(temp);
                        }
                        else
                        {
                            for_width_ng_list.Add(temp);
                        }
                    }
                }
            }
            RankFile rank_file_ok = new RankFile(for_width_list, GetCustomFormatForDaily());
            rank_file_ok.Save(GetDailyDir() + path_["rank_file_pre_filter_ok_name"], ranking_method_for_daily_);

            RankFile rank_file_ng = new RankFile(for_width_ng_list, GetCustomFormatForDaily());
            rank_file_ng.Save(GetDailyDir() + path_["rank_file_pre_filter_ng_name"], ranking_method_for_daily_);



            // Originalが含まれてるやつだけを抜き出す
            for (int i = 0; i < video_list.Count; i++)
            {
                // Caps accepted originals at 150. Titles judged original are taken as they are,
                // while titles containing PV also need the VOCALOID-PV tag.
                if (for_width_original_list.Count >= 150)
                {
                    break;
                }
                if (DailyConstant.IsOriginal(video_list[i].title))
                {
                    for_width_original_list.Add(video_list[i]);
                }
                else if (IJStringUtil.IndexOfIgnoreCase(video_list[i].title, "PV") >= 0)
                {
                    // An empty tag set means this entry was not fetched in the pass above, so it
                    // is fetched now. An entry reported deleted is skipped entirely.
                    if (video_list[i].tag_set.Count == 0)
                    {
                        Video temp = NicoUtil.GetVideo(niconico_network_, video_list[i].video_id, cancel_object_, msgout_);
                        cancel_object_.Wait(200, 400);
                        if (!temp.IsStatusOK())
                        {
                            msgout_.Write(video_list[i].video_id + "は削除されたようです。\r\n");
                            continue;
                        }
                        else
                        {
                            video_list[i] = temp;
                        }
                    }
                    if (video_list[i].tag_set.IsInclude("VOCALOID-PV"))
                    {
                        for_width_original_list.Add(video_list[i]);
                    }
                    else if (IJStringUtil.IndexOfIgnoreCase(video_list[i].title, "PV") >= 0)
                    {
                        for_width_original_ng_list.Add(video_list[i]);
                    }
                }
            }

            RankFile rank_file_original = new RankFile(for_width_original_list, GetCustomFormatForDaily());
            rank_file_original.Save(GetDailyDir() + path_["rank_file_original_pre_filter_ok_name"], ranking_method_for_daily_);

            RankFile rank_file_original_ng = new RankFile(for_width_original_ng_list, GetCustomFormatForDaily());
            rank_file_original_ng.Save(GetDailyDir() + path_["rank_file_original_pre_filter_ng_name"], ranking_method_for_daily_);

        }



        /// <summary>
        /// True when any listed word after the first is on the video and locked, as
        /// tag_set.IsIncludeAndLocked decides. An empty or one-line list gives false.
        /// </summary>
        private bool CheckTagAndLocked(Video video, string[] pickup_tag_list)
        {
            // 1からで外してる　合ってる。the world語る曲だから。
            for (int i = 1; i < pickup_tag_list.Length; i++)
            {
                if (video.tag_set.IsIncludeAndLocked(pickup_tag_list[i]))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same scan as CheckTagAndLocked, but without the lock requirement.
        /// </summary>
        private bool CheckTag(Video video, string[] pickup_tag_list)
        {
            for (int i = 1; i < pickup_tag_list.Length; i++)
            {
                if (video.tag_set.IsInclude(pickup_tag_list[i]))
                {
                    return true;
                }
            }
            return false;
        }
        private bool CheckDescription(Video video)
        {
            return false;
        }

        /// <summary>
        /// Builds the day's pool from the two pre-filter OK files written by MakeCandidateVer30.
        /// The pool holds the first 100 of the main file, the first 150 of the originals file, and
        /// any other video submitted within 30 hours of start_time_ that scores at least 500. Each
        /// pooled video is refetched, logged, and has its past part-1 sum subtracted; failures are
        /// reported and left out. The refreshed lists are saved as getthumbinfo.txt and
        /// getthumbinfo_ori.txt and passed to MakeRankingVer30.
        /// </summary>
        public RankFile UpdateRankingVer30(RankingResultList ranking_result, Filter filter)
        {
            List<Video> ranking_result_list = new List<Video>();
            List<Video> video_list = new List<Video>();
            List<Video> for_width_original_list = new List<Video>();

            RankFile original_read = new RankFile(GetDailyDir() + path_["rank_file_pre_filter_ok_name"],
                this.GetCustomFormatForDaily());
            RankFile original_original_read = new RankFile(GetDailyDir() + path_["rank_file_original_pre_filter_ok_name"],
                 this.GetCustomFormatForDaily());

            List<Video> video_list_all = original_read.GetVideoList();
            List<Video> video_original_list_all = original_original_read.GetVideoList();

            // top100は無条件で持ってきちゃう
            for (int i = 0; i < 100 && i < video_list_all.Count; i++)
            {
                if (filter.IsThrough(video_list_all[i]))
                {
                    ranking_result_list.Add(video_list_all[i]);
                }
            }

            // original全体の上位150件、入ってなければ入れる。
            for (int i = 0; i < 150 && i < video_original_list_all.Count; i++)
            {
                if (filter.IsThrough(video_original_list_all[i])
                    && RankFile.SearchVideo(ranking_result_list, video_original_list_all[i].video_id) < 0)
                {
                    ranking_result_list.Add(video_original_list_all[i]);
                }
            }

            // 新着・だが総合rankは高い奴を取る
            DateTime threshold = this.start_time_.AddHours(-30.0);
            for (int i = 0; i < video_list_all.Count; i++)
            {
                if (filter.IsThrough(video_list_all[i])
                    && RankFile.SearchVideo(ranking_result_list, video_list_all[i].video_id) < 0)
                {
                    if (video_list_all[i].submit_date >= threshold)
                    {
                        if (video_list_all[i].point.CalcScore(this.ranking_method_for_daily_) >= 500)
                        {
                            ranking_result_list.Add(video_list_all[i]);
                        }
                    }
                }
            }
            for (int i = 0; i < ranking_result_list.Count; i++)
            {
                // The fetched data replaces the file's data, so scores and tags from here on are
                // current.
                Video video = NicoUtil.GetVideo(niconico_network_, ranking_result_list[i].video_id, cancel_object_, msgout_);
                if (video.IsStatusOK())
                {
                    // Appended to a relative path, so the log accumulates across runs in the
                    // process's working directory.
                    IJFile.WriteAppend("log\\getthumbinfo.txt", video.ToStringForSpecial() + "\r\n");

                    // Only the refetched copy is adjusted here. The points read from the file,
                    // already reduced in MakeCandidateVer30, are discarded.
                    video.point -= ranking_result.GetPastSumOfPointInPart1(video.video_id);
                    video_list.Add(video);
                }
                else
                {
                    msgout_.Write(video.GetErrorMessage(ranking_result_list[i].video_id) + "\r\n");
                    // A failed fetch waits twice: 200 here and 200 after the branch.
                    cancel_object_.Wait(200);
                }
                cancel_object_.Wait(200);
            }

            for (int i = 0; i < video_list.Count; i++)
            {
                // && binds tighter than ||, so this reads: an original title, or PV in the title
                // together with the VOCALOID-PV tag.
                if (DailyConstant.IsOriginal(video_list[i].title)
                    || IJStringUtil.IndexOfIgnoreCase(video_list[i].title, "PV") >= 0 && video_list[i].tag_set.IsInclude("VOCALOID-PV"))
                {
                    for_width_original_list.Add(video_list[i]);
                }
            }

            video_list.Sort(this.ranking_method_for_daily_.GetComparer());
            for_width_original_list.Sort(this.ranking_method_for_daily_.GetComparer());

            RankFile rank_file = new RankFile(video_list, GetCustomFormatForDaily());
            rank_file.Save(GetDailyDir() + "getthumbinfo.txt", ranking_method_for_daily_);

            RankFile rank_file_2 = new RankFile(for_width_original_list, GetCustomFormatForDaily());
            rank_file_2.Save(GetDailyDir() + "getthumbinfo_ori.txt", ranking_method_for_daily_);
            //  ここでかえす。

            return this.MakeRankingVer30(ranking_result, video_list, for_width_original_list);
        }
        /// <summary>
        /// Rebuilds the ranking from the saved pre-filter OK files without refetching; both
        /// preparation stages use this path.
        /// </summary>
        public RankFile MakeRankingVer30(RankingResultList ranking_result)
        {

            RankFile original_read = new RankFile(GetDailyDir() + path_["rank_file_pre_filter_ok_name"],
                GetCustomFormatForDaily());

            RankFile original_original_read = new RankFile(GetDailyDir() + path_["rank_file_original_pre_filter_ok_name"],
                GetCustomFormatForDaily());

            List<Video> ranking_video_list_result = original_read.GetVideoList();
            List<Video> ranking_original_video_list_result = original_original_read.GetVideoList();

            return MakeRankingVer30(ranking_result, ranking_video_list_result, ranking_original_video_list_result);

        }


        /// <summary>
        /// Lays out the ranking in order: one lead entry, more entries never in part 1 up to eight
        /// in total, and the one-year video. Then come up to three new entries from
        /// FilterNewAndHighMylistRate, and originals aged two to seven days that are absent from
        /// both parts. video_list must already be sorted, since entries are taken in list order.
        /// </summary>
        public RankFile MakeRankingVer30(RankingResultList ranking_result, List<Video> video_list,
            List<Video> video_original_list)
        {
            List<Video> video_result_list = new List<Video>();
            int j = 0;
            // The lead entry is the first video that is either absent from part 1 or has a
            // GetPastMaxRank of 2 or more. If it has a previous rank string, user texts 2 and 3
            // record it. If no video qualifies, j reaches the end and only the later blocks add
            // entries.
            while (j < video_list.Count)
            {
                if (!ranking_result.IsExistPart1(video_list[j].video_id)
                    || ranking_result.GetPastMaxRank(video_list[j].video_id) >= 2)
                {
                    string included_rank = ranking_result.GetLastRankString(video_list[j].video_id);
                    if (included_rank != "")
                    {
                        video_list[j].SetUserText(2, included_rank);
                        video_list[j].SetUserText(3, "集計期間24h");
                    }
                    video_result_list.Add(video_list[j]);
                    j++;
                    break;
                }
                j++;
            }

            // Continues after the lead entry and fills up to eight places, taking only videos
            // never in part 1.
            while (j < video_list.Count && video_result_list.Count < 8)
            {
                if (!ranking_result.IsExistPart1(video_list[j].video_id))
                {
                    video_result_list.Add(video_list[j]);
                }
                j++;
            }

            // 一年縛り対応 2009/04/04
            Video video_dummy_2008 = new Video(niconico_network_.GetThumbInfo(this.GetIchinenVideoId(start_time_)));
            video_result_list.Add(video_dummy_2008);
            // ここまで

            //新着なんたらタグ用とrank.txt用
            List<Video> new_and_high_video_list = FilterNewAndHighMylistRate(video_list, ranking_result);

            // i counts only added entries while j2 walks the candidates. Candidates already placed
            // are skipped without using one of the three slots.
            for (int i = 0, j2 = 0; j2 < new_and_high_video_list.Count && i < 3; j2++)
            {
                if (RankFile.SearchVideo(video_result_list, new_and_high_video_list[j2].video_id) < 0)
                {
                    video_result_list.Add(new_and_high_video_list[j2]);
                    i++;
                }
            }

            // original曲総合ランキングからデータを埋める。

            for (int i = 1; i < video_original_list.Count; i++)
            {
                if (video_original_list[i].point.CalcScore(ranking_method_for_daily_) < 2000
                   && video_result_list.Count >= 13)
                {
                    break;
                }
                if (RankFile.SearchVideo(video_result_list, video_original_list[i].video_id) < 0)
                {
                    TimeSpan span = start_time_ - video_original_list[i].submit_date;
                    if (span.TotalDays >= 2.0 &&
                        span.TotalDays <= 7.0)
                    {

                        string id = video_original_list[i].video_id;
                        if (!ranking_result.IsExistPart1(id) && !ranking_result.IsExistPart2(id))
                        {
                            video_result_list.Add(video_original_list[i]);
                        }
                    }
                }
            }

            // Caps the list at 10008 entries.
            if (video_result_list.Count > 10008)
            {
                video_result_list.RemoveRange(10008, video_result_list.Count - 10008);
            }

            // 終わり

            return new RankFile(video_result_list, GetCustomFormatForDaily());
        }
        /// <summary>
        /// For each calendar day from a fixed first day up to today, takes the five best videos of
        /// the input rank file submitted that day, using the daily method. They are written out in
        /// day order. Each day rescans the whole file, so the cost grows with days times entries.
        /// </summary>
        public void MakeDailyIchinenList(InputOutputOption iooption)
        {
            RankFile rank = iooption.GetRankFile();
            RankFile new_rank = new RankFile(new RankFileCustomFormat());
            DateTime today = DateTime.Now;
            DateTime day_of_video = new DateTime(2007, 8, 31);

            // 一年縛りは8月31日以前は取らない
            while (day_of_video <= today)
            {
                List<Video> rank_list = new List<Video>();
                for (int j = 0; j < rank.Count; j++)
                {
                    Video video = rank.GetVideo(j);
                    if (video.submit_date.Date == day_of_video.Date)
                    {
                        rank_list.Add(video);
                    }
                }
                rank_list.Sort(this.ranking_method_for_daily_.GetComparer());
                for (int j = 0; j < rank_list.Count && j < 5; j++)
                {
                    new_rank.Add(rank_list[j]);
                }

                day_of_video = day_of_video.AddDays(1);
            }
            iooption.OutputRankFile(new_rank, this.ranking_method_for_daily_);
            msgout_.Write("取得しました。\r\n");
        }

        /// <summary>
        /// Looks up the date one year before dt in a fixed list file, matching a line that starts
        /// with year, month and day without padding, and returns its fourth field. Returns "sm9"
        /// when nothing matches. AddYears maps February 29 to February 28.
        /// </summary>
        public string GetIchinenVideoId(DateTime dt)
        {
            string[] lines = IJStringUtil.SplitWithCRLF(IJFile.Read(@"C:\niconico\config\cut_list_ichinen.txt"));
            dt = dt.AddYears(-1);

            string dt_str = dt.Year.ToString() + "\t" + dt.Month.ToString() + "\t" + dt.Day.ToString();
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith(dt_str))
                {
                    string[] split = lines[i].Split('\t');
                    return split[3];
                }
            }
            return "sm9";
        }

        public class VideoPickupComparer : IComparer<Video>
        {
            RankingMethod ranking_method_;
            public VideoPickupComparer(RankingMethod ranking_method)
            {
                ranking_method_ = ranking_method;
            }
            /// <summary>
            /// Videos scoring 1000 or more sort first, ordered among themselves by mylist rate,
            /// highest first. The rest follow by score, highest first. The rate difference is
            /// scaled by 1000 and truncated, so rates 0.0500 and 0.0505 give 0.5, which becomes 0,
            /// and the two compare equal.
            /// </summary>
            public int Compare(Video x, Video y)
            {
                int x_point = x.point.CalcScore(ranking_method_);
                int y_point = y.point.CalcScore(ranking_method_);
                if (x_point >= 1000 && y_point >= 1000)
                {
                    return (int)((y.point.GetMylistRate() - x.point.GetMylistRate()) * 1000);
                }
                if (x_point >= 1000) return -1;
                if (y_point >= 1000) return 1;
                return y_point - x_point;
            }

        }

        /// <summary>
        /// New and 高マイリスト率とかのフィルター
        /// video_listは一部日別集計期間の分をとる。関数内で絞る。
        /// </summary> 
        public List<Video> FilterNewAndHighMylistRate(List<Video> video_list, RankingResultList ranking_result)
        {
            List<Video> result = new List<Video>();
            for (int i = 0; i < video_list.Count; i++)
            {
                TimeSpan span = start_time_ - video_list[i].submit_date;
                if (span.TotalHours >= 3.0
                    && span.TotalHours <= 30.0)
                {
                    string id = video_list[i].video_id;
                    if (!ranking_result.IsExistPart1(id) && !ranking_result.IsExistPart2(id))
                    {
                        result.Add(video_list[i]);
                    }
                }
            }
            result.Sort(new VideoPickupComparer(ranking_method_for_daily_));
            return result;
        }

        /// <summary>
        /// date_to is 18:00 of the start day, two hours before start_time_, and date_from is
        /// exactly seven days earlier. One query string carries all the tags joined by "or", and
        /// all result pages are requested.
        /// </summary>
        public SearchingTagOption GetSearchingTagOptionForDaily()
        {
            SearchingTagOption option = new SearchingTagOption();
            option.searching_tag_list = new List<string>();
            option.searching_tag_list.Add(@"VOCALOID or VOCALOID-PV or MikuMikuDance or 初音ミク or 鏡音リン・レン or 鏡音リン or 鏡音レン or 巡音ルカ or KAITO or MEIKO or がくっぽいど");
            option.is_detail_getting = false;
            option.is_using_condition = true;
            option.is_searching_kind_tag = true;
            option.is_page_all = true;
            option.sort_kind_num = 0;
            option.searching_interval = "12-14";
            option.date_to = this.start_time_.Date.AddHours(18.0);
            option.date_from = option.date_to.AddDays(-7.0);
            return option;
        }

        /// <summary>
        /// Title keywords for GetVocKind. Matching is by substring, so a group matches when any of
        /// its strings appears anywhere in the title.
        /// </summary>
        private static string[] miku = new string[] { "初音", "ミク", "みく", "MIKU", "Miku", "miku" };
        private static string[] kaito = new string[] { "KAITO", "Kaito", "kaito", "ＫＡＩＴＯ", "Ｋａｉｔｏ", "ｋａｉｔｏ", "カイト" };
        private static string[] meiko = new string[] { "MEIKO", "Meiko", "meiko", "ＭＥＩＫＯ", "Ｍｅｉｋｏ", "ｍｅｉｋｏ", "メイコ" };
        private static string[] rin = new string[] { "鏡音", "リン", "レン", "RIN", "Rin", "rin", "LEN", "Len", "len" };
        private static string[] gakupo = new string[] { "がくぽ", "がくっぽいど", "神威", "Gackpoid", "GACKPOID", "gackpoid" };
        private static string[] luka = new string[] { "巡音", "ルカ", "LUKA", "Luka", "luka" };

        /// <summary>
        /// Collects video ids for the previous week from the result list and from the rank_tag file
        /// for the day after the week ends. It removes duplicates, drops ids by their third
        /// character, and writes one id per line to the form.
        /// </summary>
        public void CalcWeeklyList()
        {
            DateTime now = DateTime.Now;

            // Always lands on a Tuesday 6 to 12 days back: Monday gives 2 − 1 − 7 = −6, and
            // Saturday gives 2 − 6 − 7 = −11. The window then runs from that Tuesday at 17:00 to
            // the Wednesday eight days later at 17:00.
            DateTime week_start = now.AddDays((int)DayOfWeek.Tuesday - (int)now.DayOfWeek - 7).Date;
            week_start = week_start.AddHours(17.0);
            DateTime week_end = week_start.AddDays(6 + 2);
            string[] lines = IJStringUtil.SplitWithCRLF(IJFile.Read(path_["result_list_path"]));

            // 先週分を収集してLineに入れる
            List<string> line = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                for (DateTime dt = week_start; dt <= week_end; dt = dt.AddDays(1))
                {
                    // The loop checks nine dates, both ends included, without zero padding, after
                    // skipping the first ten characters of each line. Every line must therefore be
                    // at least ten characters long, or Substring throws.
                    string date_part = dt.ToString("yyyy\tM\td");
                    if (lines[i].Substring(10).StartsWith(date_part))
                    {
                        string[] temp_splited = lines[i].Split('\t');
                        line.Add(temp_splited[0]);
                        break;
                    }
                }
            }

            // 新着も収集する
            RankFile new_get_file = new RankFile(
                @"E:\nicoran\gen\" + week_end.AddDays(1).ToString("yyyyMMdd") + @"\rank_tag.txt",
                this.GetCustomFormatForDaily());
            // Reads exactly the first 100 entries of that file.
            for (int i = 0; i < 100; i++)
            {
                Video v = new_get_file.GetVideo(i);
                if (week_start <= v.submit_date && v.submit_date <= week_end)
                {
                    line.Add(v.video_id);
                }
            }
            // 重複はずし
            line.Sort();

            // Sorting puts equal ids next to each other, so comparing neighbours from the end
            // removes every duplicate.
            for (int i = line.Count - 1; i >= 1; i--)
            {
                if (line[i] == line[i - 1])
                {
                    line.RemoveAt(i);
                }
            }
            // 五月個数制限
            line.RemoveAll((string s) =>
            {
                // Removes ids whose third character is a digit below 5: "sm4…" is removed and
                // "sm9…" is kept.
                return s[2] - '0' < 5;
            });

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < line.Count; i++)
            {
                builder.Append(line[i] + "\r\n");
            }
            form_.Write(builder.ToString());
        }
        /// <summary>
        /// True when any word occurs in str as a substring; an empty word array gives false.
        /// </summary>
        private static bool IsInclude(string str, string[] word)
        {
            for (int i = 0; i < word.Length; i++)
            {
                if (str.IndexOf(word[i]) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 1, 2, 3, 4, 6 or 7 when exactly one keyword group matches, checking in the order
        /// miku, kaito, meiko, rin, gakupo, luka. Returns 5 when none matches, and as soon as a
        /// second group matches. Example: a title with "ミク" and "KAITO" sets 1, then returns 5 at
        /// the KAITO check; "巡音ルカ" alone gives 7.
        /// </summary>
        public static int GetVocKind(string title)
        {
            int vocaloid_kind = 0;
            if (IsInclude(title, miku))
            {
                vocaloid_kind = 1;
            }

            if (IsInclude(title, kaito))
            {
                if (vocaloid_kind > 0)
                {
                    return 5;
                }
                vocaloid_kind = 2;
            }
            if (IsInclude(title, meiko))
            {
                if (vocaloid_kind > 0)
                {
                    return 5;
                }
                vocaloid_kind = 3;
            }
            if (IsInclude(title, rin))
            {
                if (vocaloid_kind > 0)
                {
                    return 5;
                }
                vocaloid_kind = 4;
            }
            if (IsInclude(title, gakupo))
            {
                if (vocaloid_kind > 0)
                {
                    return 5;
                }
                vocaloid_kind = 6;
            }
            if (IsInclude(title, luka))
            {
                if (vocaloid_kind > 0)
                {
                    return 5;
                }
                vocaloid_kind = 7;
            }
            if (vocaloid_kind == 0) vocaloid_kind = 5;
            return vocaloid_kind;
        }

        /// <summary>
        /// Compares the 19 downloaded mylist files 1-1.txt to 1-19.txt with each other. Any id in
        /// list i that also appears in an earlier list j is reported as "i, j, id" and removed from
        /// mylist i over the network, so the earliest list keeps it. Dictionary.Add throws if one
        /// file lists the same id twice. These 19 ids match the first 19 of
        /// DownloadMylistDatabase's first group.
        /// </summary>
        public void CheckDup()
        {
            string[] mylist_list = new string[] {
                "11593640","11595831","11609483","11611853","11625834",
                "11629666","11633734","11665331","11668225","11671597",
                "11686319","11687620","11702373","11704697","11716806",
                "11720215","11720216","11720218","11738385"
            };
            List<Dictionary<string, string>> check_list_list = new List<Dictionary<string, string>>();
            for (int i = 1; i <= mylist_list.Length; i++)
            {
                Dictionary<string, string> temp = new Dictionary<string, string>();
                RankFile rank_file = new RankFile(@"C:\niconico\project\database\mylist\1-" + i.ToString() + ".txt",
                        new RankFileCustomFormat());
                for (int j = 0; j < rank_file.Count; j++)
                {
                    temp.Add(rank_file[j], "");
                }
                check_list_list.Add(temp);
            }

            StringBuilder builder = new StringBuilder();

            for (int i = 1; i <= mylist_list.Length; i++)
            {
                List<string> dup_video_list = new List<string>();
                RankFile rank_file = new RankFile(@"C:\niconico\project\database\mylist\1-" + i.ToString() + ".txt",
                        new RankFileCustomFormat());
                for (int j = 1; j <= i - 1; j++)
                {
                    for (int k = 0; k < rank_file.Count; k++)
                    {
                        if (check_list_list[j - 1].ContainsKey(rank_file[k]))
                        {
                            builder.Append(i.ToString() + ", " + j.ToString() + ", " + rank_file[k] + "\r\n");
                            dup_video_list.Add(rank_file[k]);
                        }
                    }

                }
                if (dup_video_list.Count > 0)
                {
                    niconico_network_.DeleteMylist(mylist_list[i - 1], dup_video_list);
                }
            }
            form_.Write(builder.ToString());
        }

        /// <summary>
        /// Saves each listed mylist to a file named group-position.txt, both 1-based. The first
        /// group yields 1-1.txt to 1-25.txt and the second yields 2-1.txt; CheckDup reads back the
        /// first 19 files of group 1. Waits 100 between requests.
        /// </summary>
        public void DownloadMylistDatabase()
        {
            string[][] mylist_list = new string[][] {
                new string[] {"11593640","11595831","11609483","11611853","11625834",
                "11629666","11633734","11665331","11668225","11671597",
                "11686319","11687620","11702373","11704697","11716806",
                "11720215","11720216","11720218","11738385","11738386",
                "11755289","11769816","11772059","11772063","11781238"},
        new string[]{"11779864"}};

            for (int i = 1; i <= mylist_list.Length; i++)
            {
                for (int j = 1; j <= mylist_list[i - 1].Length; j++)
                {
                    InputOutputOption iooption = new InputOutputOption("",
                        @"C:\niconico\project\database\mylist\" + i.ToString() + "-" + j.ToString() + ".txt");
                    nico_download_.MylistSearch(mylist_list[i - 1][j - 1], iooption,
                       new RankingMethod(HoseiKind.Vocaran, SortKind.Nothing, 25));

                    cancel_object_.Wait(100);
                }
            }
        }
        /// <summary>
        /// Works on the videos from one saved set of ranking pages that pass a title filter. For
        /// each, it records total views and mylists in user texts 3 and 4. In user text 2 it
        /// records how many of the 82 cached pages (numbers 17 to 98) contain the id as a
        /// substring. It then sorts and saves the list and shows a message box. A video missing
        /// from the total-point parse keeps its user texts unset.
        /// </summary>
        public void CountNicorankAppearances()
        {
            List<string> nicorank_caches = new List<string>();
            for (int i = 17; i <= 98; i++)
            {
                nicorank_caches.Add(IJFile.Read(@"C:\niconico\project\database\nicoran\" + i.ToString() + "_cache.html"));
            }

            string ranking_dir_name = @"E:\nicoran\ranking_html\2009033023_1\";
            List<Video> ranking_video_list_daily = NicoListManager.ParseRanking(ranking_dir_name, DateTime.Now, NicoListManager.ParseRankingKind.TermPoint);
            List<Video> ranking_video_list_alltime = NicoListManager.ParseRanking(ranking_dir_name, DateTime.Now, NicoListManager.ParseRankingKind.TotalPoint);

            Filter filter = new Filter(false);
            filter.Parse(IJFile.Read(@"C:\niconico\config\daily_filter_title2.txt"));

            // フィルター
            for (int i = ranking_video_list_daily.Count - 1; i >= 0; i--)
            {
                if (!filter.IsThrough(ranking_video_list_daily[i]))
                {
                    ranking_video_list_daily.RemoveAt(i);
                }
            }

            // ViewCommentMylistTagをいれる
            for (int i = 0; i < ranking_video_list_daily.Count; i++)
            {
                int index = RankFile.SearchVideo(ranking_video_list_alltime, ranking_video_list_daily[i].video_id);
                if (index >= 0)
                {
                    Video video = ranking_video_list_alltime[index];
                    ranking_video_list_daily[i].SetUserText(3, video.point.view.ToString());
                    ranking_video_list_daily[i].SetUserText(4, video.point.mylist.ToString());

                    int count = 0;
                    for (int j = 0; j < nicorank_caches.Count; j++)
                    {
                        if (nicorank_caches[j].IndexOf(ranking_video_list_daily[i].video_id) >= 0)
                            count++;
                    }
                    ranking_video_list_daily[i].SetUserText(2, count.ToString());
                }
            }


            RankingMethod ranking_method = new RankingMethod(HoseiKind.Vocaran, SortKind.Point, 20);

            string format = IJFile.Read(@"C:\niconico\app\vcrnmaker\vcrnmaker\bin\Debug\data\custom.txt");
            RankFile ranking_file = new RankFile(ranking_video_list_daily, new RankFileCustomFormat(format, format));
            ranking_file.Sort(ranking_method);
            ranking_file.Save(@"C:\niconico\project\database\data5.txt", ranking_method);
            System.Windows.Forms.MessageBox.Show("done.");

        }
    }
}
