/*
 * Maps file extensions to MIME content-type strings through a static table filled once by the
 * static constructor; Get looks up an extension and returns null when it is null or not in the
 * table.
 */
using System.Collections.Generic;

namespace BrileDex.iDSecure
{
    class ContentTypes
    {
        /// <summary>
        /// Keys include the leading dot and use the default case-sensitive comparer, so ".JPG"
        /// finds nothing while ".jpg" gives "image/jpeg".
        /// </summary>
        static Dictionary<string, string> ext;
        static ContentTypes()
        {
            ext = new Dictionary<string, string>();
            ext.Add(".htm", "text/html");
            ext.Add(".html", "text/html");
            ext.Add(".aspx", "text/html");
            ext.Add(".php", "text/html");
            ext.Add(".jpg", "image/jpeg");
            ext.Add(".gif", "image/gif");
            ext.Add(".png", "image/png");
            ext.Add(".ico", "image/x-icon");
            ext.Add(".js", "application/javascript");
            ext.Add(".json", "application/json");
            ext.Add(".map", "application/json");
            ext.Add(".css", "text/css");
            ext.Add(".txt", "text/plain");
            ext.Add(".woff", "application/x-font-woff");
            ext.Add(".woff2", "application/font-woff2");
            ext.Add(".ttf", "application/x-font-truetype");
            ext.Add(".svg", "image/svg+xml");
            ext.Add(".pdf", "application/pdf");
            ext.Add(".tar", "application/x-tar");
            ext.Add(".zip", "application/zip");
            ext.Add(".bin", "application/octet-stream");
            ext.Add(".sql", "application/x-sql");
            ext.Add(".mp3", "application/mp3");
            // Present with an empty string, so Get returns "" here, which differs from the null
            // given for unlisted extensions.
            ext.Add(".cid", "");
        }
        public static string Get(string cExtension)
        {
            // Checked first because TryGetValue throws on a null key.
            if (cExtension == null)
                return null;
            string cTipo;
            if (ext.TryGetValue(cExtension, out cTipo))
                return cTipo;
            return null; 
        }
    }
}
