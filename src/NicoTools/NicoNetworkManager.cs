/*
 * Runs jobs of several requests over NicoNetwork: saving ranking feeds, searching pages into a
 * rank file, downloading the videos a rank file lists, refreshing entries with detail info and
 * reading a mylist. Progress goes to a settable delegate, and results and errors go to MessageOut.
 * Waits between requests go through the CancelObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using IJLib;
using nicorank;

namespace NicoTools
{
    // Jobs of several requests to niconico. Waits come between requests, never before the first.
    public class NicoNetworkManager
    {
        public delegate void StringDelegate(string text);

        /// <summary>
        /// A search page holding fewer than this many items is taken as the last page.
        /// </summary>
        private const int search_page_size_ = 32;
        private NicoNetwork network_;
        private MessageOut msgout_;
        private CancelObject cancel_object_;
        /// <summary>
        /// Starts as an empty delegate so progress calls work before SetDelegateSetDownloadInfo is
        /// used.
        /// </summary>
        private StringDelegate set_download_info_ = delegate { };

        public NicoNetworkManager(NicoNetwork network, MessageOut msgout, CancelObject cancel_object)
        {
            network_ = network;
            msgout_ = msgout;
            cancel_object_ = cancel_object;
        }

        public void SetDelegateSetDownloadInfo(StringDelegate dlg)
        {
            set_download_info_ = dlg;
        }

        // One RSS file per chosen term and category, in a new folder named after the time; returns that folder.
        public string DownloadRanking(DownloadKind kind, string dir)
        {
            // dir is joined by plain concatenation, so it should end with a separator; the stamp
            // has whole seconds, so two calls within one second share a folder.
            string folder = dir + DateTime.Now.ToString("yyyyMMddHHmmss");
            Directory.CreateDirectory(folder);
            foreach (string term in kind.GetTermList())
            {
                foreach (string category in kind.GetCategoryList())
                {
                    set_download_info_("ランキング " + term + " " + category);
                    // Each feed is saved as term_category.xml, for example daily_vocaloid.xml.
                    IJFile.Write(Path.Combine(folder, term + "_" + category + ".xml"), network_.GetRankingRss(term, category));
                }
            }
            msgout_.Write("ランキングをダウンロードしました。\r\n");
            return folder;
        }

        public void MakeListAndWriteBySearchTag(InputOutputOption iooption, SearchingTagOption option, RankingMethod method)
        {
            List<Video> video_list = new List<Video>();
            // is_first spans all expressions, so the first page of the second expression also
            // waits after the last page of the first.
            bool is_first = true;
            foreach (string expression in option.searching_tag_list)
            {
                for (int page = 1; ; page++)
                {
                    if (!is_first)
                    {
                        cancel_object_.Wait(option.searching_interval);
                    }
                    is_first = false;
                    set_download_info_("検索 " + expression + " " + page + "ページ目");
                    List<Video> page_list = NicoListManager.ParseRss(network_.GetSearchRss(expression,
                        option.is_searching_kind_tag, page), NicoListManager.ParseRankingKind.TotalPoint);
                    foreach (Video video in page_list)
                    {
                        // Date bounds are inclusive, and ids already found on an earlier page or
                        // under an earlier expression are not added again.
                        if ((!option.is_using_condition || option.date_from <= video.submit_date && video.submit_date <= option.date_to)
                            && RankFile.SearchVideo(video_list, video.video_id) < 0)
                        {
                            video_list.Add(video);
                        }
                    }
                    // A page that is not full is the last one; with the date condition, so is one that reaches
                    // before date_from (the search is newest first).
                    if (!option.is_page_all || page_list.Count < search_page_size_
                        || option.is_using_condition && page_list[page_list.Count - 1].submit_date < option.date_from)
                    {
                        break;
                    }
                }
            }
            // The constructor copies the list, and then the copy is sorted and written through
            // iooption.
            RankFile rank_file = new RankFile(video_list, iooption.GetFormat());
            rank_file.Sort(method);
            iooption.OutputRankFile(rank_file, method);
            msgout_.Write("検索で " + video_list.Count + " 件の動画が見つかりました。\r\n");
        }

        // Downloads the video of each entry that has no file in dir yet (or every entry when is_overwrite).
        public void DownloadFlv(InputOutputOption iooption, string interval, string dir, bool is_overwrite)
        {
            RankFile rank_file = iooption.GetRankFile();
            Directory.CreateDirectory(dir);
            bool is_first = true;
            for (int i = 0; i < rank_file.Count; i++)
            {
                // dir is concatenated with the id, so dir needs a trailing separator; an existing
                // file is skipped without a request, and so without a wait.
                string path = dir + rank_file[i] + ".flv";
                if (File.Exists(path) && !is_overwrite)
                {
                    continue;
                }
                if (!is_first)
                {
                    cancel_object_.Wait(interval);
                }
                is_first = false;
                // Progress counts from 1, so the third of ten entries shows (3/10).
                set_download_info_(rank_file[i] + " (" + (i + 1) + "/" + rank_file.Count + ")");
                string url = network_.GetFlvUrl(rank_file[i]);
                // A missing address is reported and the entry is skipped; the wait before it has
                // already happened.
                if (url == "")
                {
                    msgout_.Write(rank_file[i] + " の動画のアドレスを取得できませんでした。\r\n");
                    continue;
                }
                network_.GetAndSaveToFile(url, path);
                msgout_.Write(rank_file[i] + " をダウンロードしました。\r\n");
            }
        }

        // Fetches each id's info into the RankFile of iooption: an entry it holds is replaced (keeping its
        // user texts), one it lacks is added when is_adding. The order is kept.
        public void GetDetailInfo(List<string> video_ids, InputOutputOption iooption, bool is_adding,
            RankingMethod method, string interval)
        {
            RankFile rank_file = iooption.GetRankFile();
            // GetVideoList hands back the RankFile's own list, so the replacements and additions
            // below are what OutputRankFile writes.
            List<Video> video_list = rank_file.GetVideoList();
            for (int i = 0; i < video_ids.Count; i++)
            {
                // The wait comes before every id but the first, including ids that then fail.
                if (i > 0)
                {
                    cancel_object_.Wait(interval);
                }
                Video video = NicoUtil.GetVideo(network_, video_ids[i], cancel_object_, msgout_);
                if (!video.IsStatusOK())
                {
                    msgout_.Write(video.GetErrorMessage(video_ids[i]) + "\r\n");
                    continue;
                }
                int index = RankFile.SearchVideo(video_list, video_ids[i]);
                if (index >= 0)
                {
                    // User texts 1 to 4 are carried over from the old entry so that a refresh does
                    // not lose them.
                    for (int k = 1; k <= 4; k++)
                    {
                        video.SetUserText(k, video_list[index].GetUserText(k));
                    }
                    video_list[index] = video;
                }
                else if (is_adding)
                {
                    video_list.Add(video);
                }
            }
            // No sort happens here; method only decides how computed columns are written.
            iooption.OutputRankFile(rank_file, method);
        }

        public void MylistSearch(string mylist_id, InputOutputOption iooption, RankingMethod method)
        {
            string rss;
            // Only a WebException is caught; it is reported, and nothing is written.
            try
            {
                rss = network_.GetMylistRss(mylist_id);
            }
            catch (WebException e)
            {
                msgout_.Write("マイリスト " + mylist_id + " を取得できませんでした：" + e.Message + "\r\n");
                return;
            }
            RankFile rank_file = new RankFile(NicoListManager.ParseRss(rss, NicoListManager.ParseRankingKind.TotalPoint),
                iooption.GetFormat());
            rank_file.Sort(method);
            iooption.OutputRankFile(rank_file, method);
            msgout_.Write("マイリスト " + mylist_id + "：" + rank_file.Count + " 件\r\n");
        }
    }
}
