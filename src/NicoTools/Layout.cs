/*
 * Parses a tab-separated layout text into a canvas size, a background colour and text placements.
 * Each call then draws one picture by placing chosen fields of a tab-separated record, and saves
 * it as a PNG.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using IJLib;

namespace NicoTools
{
    // 行: size<TAB>W<TAB>H, background<TAB>#RRGGBB, text<TAB>INDEX<TAB>X<TAB>Y<TAB>FONT_SIZE<TAB>#RRGGBB（大きさはピクセル）
    public class Layout
    {
        /// <summary>
        /// The font family is looked up once for each Layout, when it is created.
        /// </summary>
        private FontFamily font_family_ = GetFontFamily();
        /// <summary>
        /// A 640 by 480 black canvas is used when the layout has no size or background line; a
        /// later size line overrides an earlier one.
        /// </summary>
        private int width_ = 640;
        private int height_ = 480;
        private Color background_ = Color.Black;
        /// <summary>
        /// Text lines are kept as raw fields and parsed only when drawing, so a bad number throws
        /// in SaveOneOfPicture, not in the constructor.
        /// </summary>
        private List<string[]> text_list_ = new List<string[]>();

        public Layout(string layout_text)
        {
            foreach (string line in IJStringUtil.SplitWithCRLF(layout_text))
            {
                string[] fields = line.Split('\t');
                switch (fields[0])
                {
                    case "size":
                        width_ = int.Parse(fields[1]);
                        height_ = int.Parse(fields[2]);
                        break;
                    case "background":
                        background_ = ColorTranslator.FromHtml(fields[1]);
                        break;
                    case "text":
                        text_list_.Add(fields);
                        break;
                }
            }
        }

        // text のタブ区切りの INDEX 番目を、text 行ごとに描いて PNG で保存する。
        public void SaveOneOfPicture(string path, string text)
        {
            string[] values = text.Split('\t');
            using (Bitmap bitmap = new Bitmap(width_, height_))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(background_);
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                foreach (string[] fields in text_list_)
                {
                    int index = int.Parse(fields[1]);
                    // A text line whose INDEX is past the end of the record is skipped: for the
                    // record sm9<TAB>Title, index 1 draws Title and index 2 draws nothing.
                    if (index >= values.Length)
                    {
                        continue;
                    }
                    using (Font font = new Font(font_family_, float.Parse(fields[4]), GraphicsUnit.Pixel))
                    using (Brush brush = new SolidBrush(ColorTranslator.FromHtml(fields[5])))
                    {
                        // X and Y are the top-left corner of the drawn string.
                        graphics.DrawString(values[index], font, brush, float.Parse(fields[2]), float.Parse(fields[3]));
                    }
                }
                // Backslashes are turned into slashes so that GetDirectoryName finds the folder to
                // create where / is the separator.
                path = path.Replace('\\', '/');
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        // 日本語の字形のあるフォントを選ぶ。なければ既定のゴシック体。
        private static FontFamily GetFontFamily()
        {
            foreach (FontFamily family in FontFamily.Families)
            {
                if (family.Name == "Noto Sans CJK JP" || family.Name == "MS UI Gothic")
                {
                    return family;
                }
            }
            return FontFamily.GenericSansSerif;
        }
    }
}
