/*
 * Builds niconico requests on the web calls inherited from IJNetwork. It logs in by checking a
 * session cookie, fetches thumb info and ranking, search and mylist RSS, finds a video's address
 * and deletes mylist entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using IJLib;

namespace NicoTools
{
    // The requests to niconico's hosts.
    public class NicoNetwork : IJNetwork
    {
        /// <summary>
        /// The login check looks for the user_session cookie under this address.
        /// </summary>
        private const string session_url_ = "http://www.nicovideo.jp/";

        // Logs in unless the session cookie is already there.
        public void CheckAndLoginNiconico(string mail, string password)
        {
            if (IsCookieSet(session_url_, "user_session"))
            {
                return;
            }
            // Mail and password are escaped so that characters like & or = cannot split the form;
            // the reply is ignored, and only the cookie decides success.
            PostAndReadFromWebUTF8("https://secure.nicovideo.jp/secure/login?site=niconico",
                "mail=" + Uri.EscapeDataString(mail) + "&password=" + Uri.EscapeDataString(password));
            if (!IsCookieSet(session_url_, "user_session"))
            {
                throw new Exception("ニコニコ動画にログインできませんでした。メールアドレスとパスワードを確かめてください。");
            }
        }

        public string GetThumbInfo(string video_id)
        {
            return GetAndReadFromWebUTF8("http://ext.nicovideo.jp/api/getthumbinfo/" + video_id);
        }

        public string GetRankingRss(string term, string category)
        {
            // term and category are the names from DownloadKind, such as daily and vocaloid.
            return GetAndReadFromWebUTF8("http://www.nicovideo.jp/ranking/fav/" + term + "/" + category + "?rss=2.0");
        }

        // One page (from 1) of a search, newest first; is_tag chooses a tag search over a keyword search.
        public string GetSearchRss(string expression, bool is_tag, int page)
        {
            return GetAndReadFromWebUTF8("http://www.nicovideo.jp/" + (is_tag ? "tag/" : "search/") +
                Uri.EscapeDataString(expression) + "?sort=f&page=" + page + "&rss=2.0");
        }

        public string GetMylistRss(string mylist_id)
        {
            return GetAndReadFromWebUTF8("http://www.nicovideo.jp/mylist/" + mylist_id + "?rss=2.0");
        }

        // The video's address from getflv, or "" when it gives none (not logged in, deleted).
        public string GetFlvUrl(string video_id)
        {
            string answer = GetAndReadFromWebUTF8("http://flapi.nicovideo.jp/api/getflv/" + video_id);
            // The reply is parsed as a query string, so an escaped url value comes back decoded; a
            // reply with no url key gives null.
            string url = HttpUtility.ParseQueryString(answer)["url"];
            return url ?? "";
        }

        public void DeleteMylist(string mylist_id, List<string> video_ids)
        {
            // Every id is posted under the same id_list[0][] key; a reply without a quoted ok
            // throws an error that names the mylist.
            StringBuilder post = new StringBuilder("group_id=" + mylist_id);
            foreach (string video_id in video_ids)
            {
                post.Append("&id_list[0][]=" + video_id);
            }
            string answer = PostAndReadFromWebUTF8("http://www.nicovideo.jp/api/mylist/delete", post.ToString());
            if (answer.IndexOf("\"ok\"") < 0)
            {
                throw new Exception("マイリスト " + mylist_id + " から削除できませんでした。");
            }
        }
    }
}
