using System;
using nicorank;

namespace NicoTools
{
    public static class NicoUtil
    {
        // A Video from getthumbinfo. A network error is written out and gives a Video whose IsStatusOK() is false.
        public static Video GetVideo(NicoNetwork network, string video_id, CancelObject cancel_object, MessageOut msgout)
        {
            try
            {
                return new Video(network.GetThumbInfo(video_id));
            }
            catch (Exception e)
            {
                msgout.Write(video_id + " の情報の取得でエラーが起きました：" + e.Message + "\r\n");
                return new Video("<nicovideo_thumb_response status=\"fail\"><error><code>NETWORK_ERROR</code></error></nicovideo_thumb_response>");
            }
        }
    }
}
