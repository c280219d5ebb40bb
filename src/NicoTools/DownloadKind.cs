/*
 * Holds one flag per ranking term and per category and turns the set flags into name lists for the
 * download loops.
 */
using System.Collections.Generic;

namespace NicoTools
{
    // Which ranking terms and categories to download.
    public class DownloadKind
    {
        /// <summary>
        /// Names are parallel to the flag arrays: index 3 of terms_ is the daily flag, so
        /// SetDuration's argument order must match this array.
        /// </summary>
        private static readonly string[] term_names_ = { "total", "monthly", "weekly", "daily", "hourly" };
        private static readonly string[] category_names_ = { "all", "vocaloid", "music", "ent" };
        private bool[] terms_ = new bool[5];
        private bool[] categories_ = new bool[4];
        private bool is_format_rss_;

        public void SetDuration(bool total, bool monthly, bool weekly, bool daily, bool hourly)
        {
            terms_ = new bool[] { total, monthly, weekly, daily, hourly };
        }

        public void SetCategory(bool all, bool vocaloid, bool music, bool ent)
        {
            categories_ = new bool[] { all, vocaloid, music, ent };
        }

        public void SetFormatRss()
        {
            is_format_rss_ = true;
        }

        public List<string> GetTermList()
        {
            return Chosen(term_names_, terms_);
        }

        public List<string> GetCategoryList()
        {
            return Chosen(category_names_, categories_);
        }

        /// <summary>
        /// Names come out in the fixed array order whatever order the flags were set in; with no
        /// flag set, as after construction, the list is empty and no ranking is fetched.
        /// </summary>
        private static List<string> Chosen(string[] names, bool[] flags)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < names.Length; i++)
            {
                if (flags[i])
                {
                    list.Add(names[i]);
                }
            }
            return list;
        }
    }
}
