/*
 * Maps each tag to whether it is locked. Adding a tag again replaces its lock flag, and lookups
 * match the exact string.
 */
using System.Collections.Generic;

namespace NicoTools
{
    public class TagSet
    {
        private Dictionary<string, bool> tags_ = new Dictionary<string, bool>();

        public int Count
        {
            get { return tags_.Count; }
        }

        public void Add(string tag, bool is_locked)
        {
            tags_[tag] = is_locked;
        }

        public bool IsInclude(string tag)
        {
            return tags_.ContainsKey(tag);
        }

        public bool IsIncludeAndLocked(string tag)
        {
            bool is_locked;
            // A tag that is not in the set counts as not locked.
            return tags_.TryGetValue(tag, out is_locked) && is_locked;
        }
    }
}
