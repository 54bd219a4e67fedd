/*
 * Builds one of three fixed XML query documents for an FSRAR ID, sends it as a file upload through
 * the HtmlQueue, and reports the reply URL found in the server's XML answer. The request code
 * picks both the endpoint and the document. On failure the callback instead receives whatever
 * response body was read. The timer is only the lock object that keeps a result from being
 * delivered after Dispose.
 */
using System;
using System.Xml;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace Zensania.Queue
{
    delegate void EgaHtmlCallbackS1(bool success, String UID);

    /// <summary>
    /// Запрос QueryParameters по стандарту 1
    /// </summary>
    class EgaHtmlItemS1 : IHtmlQueueItem, IDisposable
    {
        /// <summary>
        /// Request code; GetParams accepts only 12, 23 and 24.
        /// </summary>
        int reqID;
        String fsrarID;
        EgaHtmlCallbackS1 callback;
        Timer tmr;

        public EgaHtmlItemS1(int req_ID, String fsrar_ID, EgaHtmlCallbackS1 _callback)
        {
            this.reqID = req_ID;
            this.fsrarID = fsrar_ID;
            this.callback = _callback;
            tmr = new Timer(OnTimerTick);
        }

        void OnTimerTick(Object data)
        {
        }

        public void GetParams(out String url, out String fileName, out String fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
        {
            delete = false;
            isLocalFile = false;

            // The upload is named QueryParameters.xml for codes 12 and 23 and QueryNATTN.xml for
            // 24, each with a two-minute timeout.
            switch(reqID)
            {
                case 12:
                    url = "/opt/in/QueryRests";
                    fileName = "QueryParameters.xml";
                    fileData = "<?xml version='1.0' encoding='UTF-8'?><ns:Documents Version='1.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01' xmlns:qp='http://fsrar.ru/WEGAIS/QueryParameters'><ns:Owner><ns:FSRAR_ID>"
                            + fsrarID + "</ns:FSRAR_ID></ns:Owner><ns:Document><ns:QueryRests></ns:QueryRests></ns:Document></ns:Documents>";
                    timeout = new TimeSpan(0, 2, 0);
                    break;

                case 23:
                    url = "/opt/in/QueryRestsShop_v2";
                    fileName = "QueryParameters.xml";
                    fileData = "<?xml version='1.0' encoding='UTF-8'?><ns:Documents Version='1.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01' xmlns:qp='http://fsrar.ru/WEGAIS/QueryParameters'><ns:Owner><ns:FSRAR_ID>"
                            + fsrarID + "</ns:FSRAR_ID></ns:Owner><ns:Document><ns:QueryRestsShop_v2></ns:QueryRestsShop_v2></ns:Document></ns:Documents>";
                    timeout = new TimeSpan(0, 2, 0);
                    break;

                // Unlike the other two documents, this one also carries a parameter КОД whose
                // value is the same FSRAR ID as the owner.
                case 24:
                    url = "/opt/in/QueryNATTN";
                    fileName = "QueryNATTN.xml";
                    fileData = "<?xml version='1.0' encoding='UTF-8'?><ns:Documents Version='1.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01' xmlns:qp='http://fsrar.ru/WEGAIS/QueryParameters'><ns:Owner><ns:FSRAR_ID>"
                            + fsrarID + "</ns:FSRAR_ID></ns:Owner><ns:Document><ns:QueryNATTN><qp:Parameters><qp:Parameter><qp:Name>КОД</qp:Name><qp:Value>" + fsrarID + "</qp:Value></qp:Parameter></qp:Parameters></ns:QueryNATTN></ns:Document></ns:Documents>";
                    timeout = new TimeSpan(0, 2, 0);
                    break;

                default:
                    // Any other code fails here, inside GetParams, before a request is made.
                    throw new NotSupportedException();
            }
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool ok = response != null && response.IsSuccessStatusCode;
            // A 500 answer is still read so its text can be handed to the callback.
            bool body_ok = ok || ((response != null) && (response?.StatusCode == HttpStatusCode.InternalServerError));
            string respBody = null;
            string url = null;

            try
            {
                if(body_ok)
                {
                    respBody = response.Content.ReadAsStringAsync().Result;
                }
                if(ok)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(respBody);
                    // "//url" takes the first url element anywhere in the reply; without one, the
                    // call counts as failed.
                    XmlNode xnode = doc.SelectSingleNode("//url");
                    if(xnode == null)
                        ok = false;
                    else
                        url = xnode.InnerText;
                }
            }
            catch(Exception e)
            {
                ok = false;
                logger.Log.Error("S1: read answer", e);
            }

            lock(tmr)
            {
                if(callback != null)
                    callback(ok, ok ? url : respBody);
            }
        }

        public void Dispose()
        {
            lock(tmr)
            {
                tmr?.Dispose();
                callback = null;
            }
        }
    }
}
