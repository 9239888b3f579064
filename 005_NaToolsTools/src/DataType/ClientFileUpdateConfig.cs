/*
 * Per-file update record: whether a download is needed or succeeded, the fetched bytes, the
 * expected MD5, the source URL path and the local target.
 */
using System;

namespace NaTools.Tools.DataType
{
    public class ClientFileUpdateConfig
    {
        public Boolean NeedDownload = false;
        public Boolean DownloadOK = false;

        public Byte[] FileBytes = null;

        public String Md5 = "";
        public String UrlPath = "";
        public String LocalPathAndName = "";
    }
}
