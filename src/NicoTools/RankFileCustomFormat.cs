/*
 * Holds the column layout of a rank file as two name lists, one for reading and one for writing.
 * Each list comes from the first line of a tab-separated format text, and both default to the same
 * seven columns.
 */
using IJLib;

namespace NicoTools
{
    public class RankFileCustomFormat
    {
        private const string default_format_ = "video_id\tpoint\tview\tres\tmylist\tdate\ttitle";
        private string[] input_columns_;
        private string[] output_columns_;

        public RankFileCustomFormat()
            : this(default_format_, default_format_)
        {
        }

        // Each text's first line lists the column names, tab-separated.
        public RankFileCustomFormat(string input_format, string output_format)
        {
            input_columns_ = IJStringUtil.SplitWithCRLF(input_format)[0].Split('\t');
            output_columns_ = IJStringUtil.SplitWithCRLF(output_format)[0].Split('\t');
        }

        public string[] GetInputColumns()
        {
            // Returns the stored array itself, so a caller that changes its elements changes this
            // format.
            return input_columns_;
        }

        public string[] GetOutputColumns()
        {
            return output_columns_;
        }
    }
}
