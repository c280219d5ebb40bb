/*
 * Reads a tab-separated rule text into id, title-word and retitle lists, then answers for each
 * video whether it passes and rewrites titles.
 */
using System.Collections.Generic;
using IJLib;

namespace NicoTools
{
    // An NG filter by default: a video named by an id or title line does not pass.
    // Filter(false) turns it round, so that only such videos pass.
    public class Filter
    {
        private bool is_ng_;
        private List<string> ids_ = new List<string>();
        private List<string> title_words_ = new List<string>();
        private Dictionary<string, string> retitles_ = new Dictionary<string, string>();

        public Filter()
            : this(true)
        {
        }

        public Filter(bool is_ng)
        {
            is_ng_ = is_ng;
        }

        /// <summary>
        /// Lines beginning with # and lines of unknown kinds are skipped; a later retitle for the
        /// same id replaces the earlier one.
        /// </summary>
        public void Parse(string text)
        {
            foreach (string line in IJStringUtil.SplitWithCRLF(text))
            {
                if (line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split('\t');
                if (f[0] == "id")
                {
                    ids_.Add(f[1]);
                }
                else if (f[0] == "title")
                {
                    title_words_.Add(f[1]);
                }
                else if (f[0] == "retitle")
                {
                    retitles_[f[1]] = f[2];
                }
            }
        }

        public bool IsThrough(Video video)
        {
            // Title words match case-sensitively anywhere in the title. With the default NG filter
            // a named video gives true != true, which is false, so it is dropped; with
            // Filter(false) it gives true and passes.
            bool is_named = ids_.Contains(video.video_id) || title_words_.Exists(w => video.title.IndexOf(w) >= 0);
            return is_named != is_ng_;
        }

        /// <summary>
        /// Retitling depends only on the id and is applied whether or not the video passes.
        /// </summary>
        public void DoEffect(Video video)
        {
            string title;
            if (retitles_.TryGetValue(video.video_id, out title))
            {
                video.title = title;
            }
        }
    }
}
