namespace NicoTools
{
    // Hands one RankFile object in and takes the result back into it.
    public class InputRankFile : InputOutputOption
    {
        private RankFile rank_file_;

        public InputRankFile(RankFile rank_file)
            : base("", "")
        {
            rank_file_ = rank_file;
        }

        public override RankFile GetRankFile()
        {
            return rank_file_;
        }

        public override void OutputRankFile(RankFile rank_file, RankingMethod method)
        {
            rank_file_ = rank_file;
        }
    }
}
