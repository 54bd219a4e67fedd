/*
 * Fetches the update version file from the update host and hands it to a callback as a parsed
 * XmlDocument. A failed request or an unparsable body yields success false and a null document.
 * The timer serves as the lock that keeps results away after Dispose.
 */
using System;
using System.Xml;
using System.Net.Http;
using System.Threading;

namespace Zensania.Queue
{
    delegate void EgaHtmlCallbackUpdate(bool success, XmlDocument doc);

    /// <summary>
    /// Получение информации о версии dll с сервера
    /// </summary>
    class EgaHtmlItemUpdate : IHtmlQueueItem, IDisposable
    {
        EgaHtmlCallbackUpdate callback;
        Timer tmr;

        public EgaHtmlItemUpdate(EgaHtmlCallbackUpdate _callback)
        {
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
            // An absolute URL built from the "update" entry of logger.cryc, unlike the relative
            // paths of the other items.
            url = string.Format("http://{0}/egssrvc/update/update.ver", logger.cryc["update"]);
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 2, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool ok = response != null && response.IsSuccessStatusCode;
            string respBody = null;
            XmlDocument doc = null;

            try
            {
                if(ok)
                {
                    respBody = response.Content.ReadAsStringAsync().Result;
                    doc = new XmlDocument();
                    doc.LoadXml(respBody);
                }
            }
            catch(Exception e)
            {
                ok = false;
                logger.Log.Error("SUpdate: read answer", e);
            }

            lock(tmr)
            {
                if(callback != null)
                    callback(ok, ok ? doc : null);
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
