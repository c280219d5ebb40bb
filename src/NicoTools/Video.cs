/*
 * Represents one video: its ID, title, submit time, counts and tags. These are filled either field
 * by field or by parsing a thumbnail-info XML reply. A failed reply leaves the fields at their
 * defaults and records the error code, which IsStatusOK and GetErrorMessage then report. Four
 * numbered user texts carry extra strings, such as the two that DrawRankPic prints.
 */
using System;
using System.Globalization;
using System.Xml;

namespace NicoTools
{
    public class Video
    {
        public string video_id = "";
        public string title = "";
        public DateTime submit_date;
        public VideoPoint point = new VideoPoint();
        public TagSet tag_set = new TagSet();
        private string error_code_ = "";
        /// <summary>
        /// Indexed 1 to 4 by SetUserText and GetUserText; any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string[] user_text_ = new string[] { "", "", "", "" };

        public Video()
        {
        }

        // Reads a getthumbinfo answer.
        public Video(string thumbinfo_xml)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(thumbinfo_xml);
            XmlElement root = xml.DocumentElement;
            if (root.GetAttribute("status") != "ok")
            {
                XmlNode code = root.SelectSingleNode("error/code");
                // A reply without an error code is still marked as failed, with UNKNOWN, because
                // IsStatusOK checks only that the code is non-empty.
                error_code_ = code != null ? code.InnerText : "UNKNOWN";
                return;
            }
            XmlNode thumb = root.SelectSingleNode("thumb");
            video_id = thumb.SelectSingleNode("video_id").InnerText;
            title = thumb.SelectSingleNode("title").InnerText;
            // Japan time as written; the offset is not applied.
            submit_date = DateTime.ParseExact(thumb.SelectSingleNode("first_retrieve").InnerText.Substring(0, 19),
                "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            point.view = int.Parse(thumb.SelectSingleNode("view_counter").InnerText);
            point.res = int.Parse(thumb.SelectSingleNode("comment_num").InnerText);
            point.mylist = int.Parse(thumb.SelectSingleNode("mylist_counter").InnerText);
            foreach (XmlElement tag in thumb.SelectNodes("tags/tag"))
            {
                // A tag counts as locked only when its lock attribute is exactly 1; a repeated tag
                // keeps the last flag.
                tag_set.Add(tag.InnerText, tag.GetAttribute("lock") == "1");
            }
        }

        public bool IsStatusOK()
        {
            return error_code_ == "";
        }

        /// <summary>
        /// Takes the ID as a parameter because a failed parse leaves video_id empty.
        /// </summary>
        public string GetErrorMessage(string video_id)
        {
            return video_id + " の情報を取得できませんでした。（" + error_code_ + "）";
        }

        public string ToStringForSpecial()
        {
            return video_id + "\t" + point.view + "\t" + point.res + "\t" + point.mylist + "\t" +
                submit_date.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + title;
        }

        public void SetUserText(int index, string text)
        {
            user_text_[index - 1] = text;
        }

        public string GetUserText(int index)
        {
            return user_text_[index - 1];
        }
    }
}
