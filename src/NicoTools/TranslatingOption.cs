/*
 * Carries every setting of a video conversion as public fields, which TranslateVideo reads
 * directly.
 */
namespace NicoTools
{
    public class TranslatingOption
    {
        public enum TransFileKind { RankFile }

        public TransFileKind trans_file_kind;
        public bool is_flv_to_avi;
        public bool is_avi_include_audio;
        public TransDetailOption.TransAviKind trans_avi_kind;
        public bool is_flv_to_wav;
        public bool is_flv_to_mp3;
        public bool is_flv_to_png;
        public bool is_flv_to_detail;
        public int fadein; // 秒
        public int fadeout; // 秒
        public bool is_normalize;
        public int changing_width;
        public int changing_height;
        public bool is_fix_aspect;
        public bool is_framerate_change;
        public bool is_high_framerate_change;
        public string frame_rate;
        public int cut_start; // -1: cut_list_name のカットリストに従う
        public int cut_end;
        public string cut_list_name;
        public bool is_only_sm;
        public bool is_only_nm;
        public bool is_window_show;
        public bool is_overwrite;
        /// <summary>
        /// TranslateVideo appends the video ID and extension straight onto this text, so a folder
        /// path must end with a separator.
        /// </summary>
        public string trans_before_file_or_dir;
        /// <summary>
        /// This is also a plain prefix for every output file, and the folder is created if it is
        /// missing.
        /// </summary>
        public string trans_after_file_or_dir;
        public FFmpegAppPath app_path;
        public InputOutputOption iooption;
    }
}
