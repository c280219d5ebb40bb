/*
 * Holds an ordered list of videos and converts it to and from tab-separated text, one video per
 * line, whose columns a RankFileCustomFormat names. Reading maps fields to columns by position.
 * Saving computes any point column from the counts with the given RankingMethod.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IJLib;

namespace NicoTools
{
    public class RankFile
    {
        /// <summary>
        /// Dates are read and written with the same pattern, so a saved file loads back.
        /// </summary>
        private const string date_format_ = "yyyy/MM/dd HH:mm:ss";
        private List<Video> video_list_;
        private RankFileCustomFormat format_;

        public RankFile(RankFileCustomFormat format)
        {
            video_list_ = new List<Video>();
            format_ = format;
        }

        public RankFile(List<Video> video_list, RankFileCustomFormat format)
        {
            // Copies the list, not the videos: the same Video objects stay shared with the caller.
            video_list_ = new List<Video>(video_list);
            format_ = format;
        }

        public RankFile(string path, RankFileCustomFormat format)
            : this(format)
        {
            string[] columns = format.GetInputColumns();
            foreach (string line in IJStringUtil.SplitWithCRLF(IJFile.Read(path)))
            {
                string[] fields = line.Split('\t');
                Video video = new Video();
                // Fields and columns pair by position, and the shorter one decides: with the
                // columns video_id, view, title and the line sm9<TAB>100, the title stays unset.
                for (int i = 0; i < columns.Length && i < fields.Length; i++)
                {
                    SetColumn(video, columns[i], fields[i]);
                }
                video_list_.Add(video);
            }
        }

        public int Count
        {
            get { return video_list_.Count; }
        }

        /// <summary>
        /// The indexer gives the video id, not the Video, and DownloadFlv relies on this.
        /// </summary>
        public string this[int index]
        {
            get { return video_list_[index].video_id; }
        }

        public Video GetVideo(int index)
        {
            return video_list_[index];
        }

        /// <summary>
        /// Returns the live list, so a caller's edits change what Save writes.
        /// </summary>
        public List<Video> GetVideoList()
        {
            return video_list_;
        }

        public void Add(Video video)
        {
            video_list_.Add(video);
        }

        public void Sort(RankingMethod method)
        {
            // With SortKind.Nothing the file order is kept; List.Sort is unstable, so videos that
            // compare equal may change places.
            if (method.GetSortKind() != SortKind.Nothing)
            {
                video_list_.Sort(method.GetComparer());
            }
        }

        public static int SearchVideo(List<Video> video_list, string video_id)
        {
            // A linear search by id that returns the first match, or -1 when the id is absent.
            return video_list.FindIndex(v => v.video_id == video_id);
        }

        public void Save(string path, RankingMethod method)
        {
            string[] columns = format_.GetOutputColumns();
            StringBuilder builder = new StringBuilder();
            foreach (Video video in video_list_)
            {
                string[] fields = new string[columns.Length];
                for (int i = 0; i < columns.Length; i++)
                {
                    fields[i] = GetColumn(video, columns[i], method);
                }
                // Each line ends with CRLF, and IJFile.Write saves the text as UTF-8 without a
                // byte-order mark.
                builder.Append(string.Join("\t", fields) + "\r\n");
            }
            IJFile.Write(path, builder.ToString());
        }

        private static void SetColumn(Video video, string column, string value)
        {
            switch (column)
            {
                case "video_id": video.video_id = value; break;
                // Count columns must be integers or int.Parse throws; unknown columns, including
                // point, are ignored on read.
                case "view": video.point.view = int.Parse(value); break;
                case "res": video.point.res = int.Parse(value); break;
                case "mylist": video.point.mylist = int.Parse(value); break;
                case "date": video.submit_date = DateTime.ParseExact(value, date_format_, CultureInfo.InvariantCulture); break;
                case "title": video.title = value; break;
                default:
                    if (column.StartsWith("user_text"))
                    {
                        // user_text is nine characters long, so the column user_text2 sets user
                        // text 2.
                        video.SetUserText(int.Parse(column.Substring(9)), value);
                    }
                    break;
            }
        }

        private static string GetColumn(Video video, string column, RankingMethod method)
        {
            switch (column)
            {
                case "video_id": return video.video_id;
                // point is not stored; it is computed from the counts with method.
                case "point": return video.point.CalcScore(method).ToString();
                case "view": return video.point.view.ToString();
                case "res": return video.point.res.ToString();
                case "mylist": return video.point.mylist.ToString();
                case "date": return video.submit_date.ToString(date_format_);
                case "title": return video.title;
                default:
                    // Unknown columns are written as empty fields, so each line has as many fields
                    // as there are columns.
                    return column.StartsWith("user_text") ? video.GetUserText(int.Parse(column.Substring(9))) : "";
            }
        }
    }
}
