/*
 * Carries two executable paths, ffmpeg_path and wavflt_path, as public fields set by the
 * constructor.
 */
namespace NicoTools
{
    public class FFmpegAppPath
    {
        public string ffmpeg_path;
        public string wavflt_path;

        public FFmpegAppPath(string ffmpeg_path, string wavflt_path)
        {
            this.ffmpeg_path = ffmpeg_path;
            this.wavflt_path = wavflt_path;
        }
    }
}
