/*
 * Fetches startup parameters for a language from an absolute news address, sending the platform
 * and the language. News does not throw: on failure it returns the empty JObject created before
 * the request.
 */
using Newtonsoft.Json.Linq;
using System.Web;
using SDK_L3;

namespace SDK_L3.network
{
    class netNews : netBase
    {
        public string m_language { get; set; }
        protected override void CheckResvData(JObject jsonResv)
        {
        }
        protected override string Description()
        {
            return "news";
        }

        protected override string Url()
        {
            return "http://www.news.example/api/parameters/startup";
        }

        protected override string ReqData()
        {
          
            string verify = "";
          
            verify = "platform=WINDOWS";
            // The language value is appended without URL encoding.
            verify += "&language=" + m_language;
            return verify;
        }
 

        public netNews(string language)
        {
            m_language = language;
        }

        public static JObject News(string language)
        {
            JObject News = new JObject();
            try
            {
                netNews GetNews = new netNews(language);
                News = GetNews.work();

                return News;
            }
            catch
            {
                return News;
            }
        }
    }
}
