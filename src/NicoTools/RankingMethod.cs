/*
 * Bundles the settings that decide how videos are scored and ordered. Of these, only the mylist
 * rate feeds VideoPoint.CalcScore, and GetComparer turns that score into a sort order.
 */
using System.Collections.Generic;

namespace NicoTools
{
    public enum HoseiKind { Vocaran }

    public enum SortKind { Nothing, Point }

    public class RankingMethod
    {
        private HoseiKind hosei_kind_;
        private SortKind sort_kind_;
        private int mylist_rate_;
        private bool is_using_filter_;
        private string filter_path_;
        private bool is_filter_reverse_;

        public RankingMethod(HoseiKind hosei_kind, SortKind sort_kind, int mylist_rate)
        {
            hosei_kind_ = hosei_kind;
            sort_kind_ = sort_kind;
            mylist_rate_ = mylist_rate;
        }

        /// <summary>
        /// Adds filter settings to the three-value constructor; without them the filter fields keep
        /// their defaults of false, null and false.
        /// </summary>
        public RankingMethod(HoseiKind hosei_kind, SortKind sort_kind, int mylist_rate,
            bool is_using_filter, string filter_path, bool is_filter_reverse)
            : this(hosei_kind, sort_kind, mylist_rate)
        {
            is_using_filter_ = is_using_filter;
            filter_path_ = filter_path;
            is_filter_reverse_ = is_filter_reverse;
        }

        public int GetMylistRate()
        {
            return mylist_rate_;
        }

        public SortKind GetSortKind()
        {
            return sort_kind_;
        }

        // Orders videos by score, highest first.
        public IComparer<Video> GetComparer()
        {
            // Comparing y against x makes higher scores sort first. Each comparison recomputes
            // both scores, and equal scores compare as 0.
            return Comparer<Video>.Create((x, y) => y.point.CalcScore(this).CompareTo(x.point.CalcScore(this)));
        }
    }
}
