/*
 * Bundles the input rank file path, the output path and the column format. GetRankFile loads from
 * the input path and OutputRankFile saves to the output path, and both can be overridden.
 */
namespace NicoTools
{
    public class InputOutputOption
    {
        private string input_path_;
        private string output_path_;
        private RankFileCustomFormat format_;
        private bool is_input_from_file_;
        private bool is_output_to_file_;

        public InputOutputOption(string input_path, string output_path, RankFileCustomFormat format)
        {
            input_path_ = input_path;
            output_path_ = output_path;
            format_ = format;
        }

        public InputOutputOption(string input_path, string output_path)
            : this(input_path, output_path, new RankFileCustomFormat())
        {
        }

        /// <summary>
        /// This form starts with empty paths; SetInputPath can supply the input path before
        /// GetRankFile reads it.
        /// </summary>
        public InputOutputOption(bool is_input_from_file, bool is_output_to_file, RankFileCustomFormat format)
            : this("", "", format)
        {
            is_input_from_file_ = is_input_from_file;
            is_output_to_file_ = is_output_to_file;
        }

        public void SetInputPath(string path)
        {
            input_path_ = path;
        }

        public RankFileCustomFormat GetFormat()
        {
            return format_;
        }

        public virtual RankFile GetRankFile()
        {
            return new RankFile(input_path_, format_);
        }

        /// <summary>
        /// The ranking method is passed to Save so that point columns are computed with it.
        /// </summary>
        public virtual void OutputRankFile(RankFile rank_file, RankingMethod method)
        {
            rank_file.Save(output_path_, method);
        }
    }
}
