using System;
using System.IO;
using System.Net;
using System.Text;

namespace IJLib
{
    // An HTTP client that keeps its cookies from one request to the next.
    public class IJNetwork
    {
        private CookieContainer cookie_ = new CookieContainer();

        public void ClearCookie()
        {
            cookie_ = new CookieContainer();
        }

        public string GetAndReadFromWebUTF8(string url)
        {
            return ReadUTF8(GetResponse(url, null));
        }

        public string PostAndReadFromWebUTF8(string url, string post_data)
        {
            return ReadUTF8(GetResponse(url, post_data));
        }

        // Saves the answer to a GET into the file at path (a partial file is never left under that name).
        public void GetAndSaveToFile(string url, string path)
        {
            string part_path = path + ".part";
            using (HttpWebResponse response = GetResponse(url, null))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(part_path))
            {
                input.CopyTo(output);
            }
            File.Delete(path);
            File.Move(part_path, path);
        }

        public bool IsCookieSet(string url, string name)
        {
            return cookie_.GetCookies(MakeUri(url))[name] != null;
        }

        private HttpWebResponse GetResponse(string url, string post_data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(MakeUri(url));
            request.CookieContainer = cookie_;
            request.UserAgent = "nicorank";
            if (post_data != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(post_data);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            return (HttpWebResponse)request.GetResponse();
        }

        private static string ReadUTF8(HttpWebResponse response)
        {
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        // The one place where the environment variable NICO_SERVER (read at every request), when set,
        // takes the place of the scheme and host: the same path and query go to that root.
        private static Uri MakeUri(string url)
        {
            string root = Environment.GetEnvironmentVariable("NICO_SERVER");
            Uri uri = new Uri(url);
            return string.IsNullOrEmpty(root) ? uri : new Uri(root.TrimEnd('/') + uri.PathAndQuery);
        }
    }
}
