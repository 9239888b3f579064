using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using NaTools.Tools;
using SDK_L3.Log;
using SDK_L3.PostToServer;

namespace SDK_L3.network
{
    /// <summary>
    /// One request to the web service: posts ReqData() to Url() (a relative Url is joined to
    /// mDefine.WebBaseUrl), lets the subclass check the reply, and returns it.
    /// </summary>
    abstract class netBase
    {
        protected abstract string Url();
        protected abstract string ReqData();
        protected abstract string Description();
        protected abstract void CheckResvData(JObject jsonResv);

        protected JObject work()
        {
            SDK_Log.AppendApplicationLog(0, Description());
            MyWebClient WC = new MyWebClient();
            WC.Encoding = Encoding.UTF8;
            WC.Proxy = null;
            WC.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            JObject jsonResv = SDK_PostToServer.PostInfoToServer(WC, Url(), ReqData());
            CheckResvData(jsonResv);
            SDK_Log.AppendApplicationLog(0, Description() + " OK");
            return jsonResv;
        }
    }
}
