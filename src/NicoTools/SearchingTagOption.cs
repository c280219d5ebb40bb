/*
 * Carries the settings of a tag search as public fields with no logic; any field left unset keeps
 * its type default, such as a null tag list.
 */
using System;
using System.Collections.Generic;

namespace NicoTools
{
    public class SearchingTagOption
    {
        public List<string> searching_tag_list;
        public bool is_detail_getting;
        public bool is_using_condition;
        public bool is_searching_kind_tag;
        public bool is_page_all;
        public int sort_kind_num;
        public string searching_interval;
        public DateTime date_from;
        public DateTime date_to;
    }
}
