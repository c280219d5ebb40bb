/*
 * Holds view, res and mylist counts, subtracts them field by field, and turns them into a score.
 */
namespace NicoTools
{
    public class VideoPoint
    {
        public int view;
        public int res;
        public int mylist;

        public VideoPoint()
        {
        }

        public VideoPoint(int view, int res, int mylist)
        {
            this.view = view;
            this.res = res;
            this.mylist = mylist;
        }

        public static VideoPoint operator -(VideoPoint a, VideoPoint b)
        {
            return new VideoPoint(a.view - b.view, a.res - b.res, a.mylist - b.mylist);
        }

        public int CalcScore(RankingMethod method)
        {
            int sum = view + res + mylist;
            if (sum == 0)
            {
                return 0;
            }
            // Res is weighted by the share that views and mylists make up of all counts. With
            // mylist rate 20, view 1000, res 200 and mylist 50 give sum 1250 and weight 0.84. That
            // makes 168 from res, for a score of 1000 + 168 + 1000 = 2168.
            double correction = (double)(view + mylist) / sum;
            return view + (int)(res * correction) + mylist * method.GetMylistRate();
        }

        public double GetMylistRate()
        {
            return view == 0 ? 0.0 : (double)mylist / view;
        }
    }
}
