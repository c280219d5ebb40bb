/*
 * Builds a script by filling placeholders in a template file with video ids from a rank file, line
 * by line.
 */
using System.Text;
using System.Text.RegularExpressions;
using IJLib;

namespace NicoTools
{
    public class AvisynthScriptGenerator
    {
        // 手順ファイルの %%idN%% をランクファイルの N 番目の動画 ID にする。N が件数を超える行は入れない。
        public string GenerateScriptWithPath(string tejun_path, string rank_file_path)
        {
            // 動画 ID は各行の最初の列（日刊のカスタムフォーマットも video_id から始まる）。
            string[] rank_lines = IJStringUtil.SplitWithCRLF(IJFile.Read(rank_file_path));
            StringBuilder builder = new StringBuilder();
            foreach (string line in IJStringUtil.SplitWithCRLF(IJFile.Read(tejun_path)))
            {
                bool is_over = false;
                string result = Regex.Replace(line, @"%%id(\d+)%%", match =>
                {
                    // With a five-line rank file, %%id3%% gives the first tab field of the third
                    // line, while %%id0%% or %%id6%% marks the line as over.
                    int n = int.Parse(match.Groups[1].Value);
                    if (n < 1 || n > rank_lines.Length)
                    {
                        is_over = true;
                        return "";
                    }
                    return rank_lines[n - 1].Split('\t')[0];
                });
                // Blank template lines were already removed by the split, so the output has no
                // empty lines.
                if (!is_over)
                {
                    builder.Append(result + "\r\n");
                }
            }
            return builder.ToString();
        }
    }
}
