/*
 * Keeps downloaded files in a Cache folder under App.Root, each named after the last segment of
 * its URI. The constructor creates the folder. IsCached checks whether the file is there, and
 * CacheFile downloads it in the background and passes the local path to a callback.
 * GetCachedImageUri returns where the file would be.
 */
using System;
using System.IO;
using System.Net;

namespace Meridian.Helpers
{
    public class CacheHelper
    {
        #region Fields (1)

        private readonly string path = App.Root + "\\Cache";

        #endregion

        public CacheHelper()
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public bool IsCached(Uri uri)
        {
            var fileName = uri.Segments[uri.Segments.Length - 1];
            if (File.Exists(path + "\\" + fileName)) return true;
            return false;
        }

        public void CacheFile(Uri uri, Action<string> callback)
        {
            var fileName = uri.Segments[uri.Segments.Length - 1];
            var wc = new WebClient();
            wc.DownloadFileCompleted += (s, e) =>
            {
                // A failed or cancelled download is not cached: what it left is removed and the
                // callback is not called.
                if (e.Error == null && !e.Cancelled) callback.Invoke(path + "\\" + fileName);
                else File.Delete(path + "\\" + fileName);
            };
            // Returns at once; the completion handler runs when the download ends.
            wc.DownloadFileAsync(uri, path + "\\" + fileName);
        }

        public string GetCachedImageUri(Uri uri)
        {
            var fileName = uri.Segments[uri.Segments.Length - 1];
            // The path is built without checking that the file exists, so call IsCached first if
            // that matters.
            return path + "\\" + fileName;
        }
    }
}
