/*
 * Queue item that asks the server to delete one file by URL and reports the outcome through a
 * boolean callback. The timer serves as the lock object shared by Proceed and Dispose, so once
 * Dispose clears the callback no result is delivered.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace Zensania.Queue
{
    delegate void EgaHtmlCallbackDelete(bool success);

    /// <summary>
    /// Для удаления файлов с сервера
    /// </summary>
    class EgaHtmlItemDelete : IHtmlQueueItem, IDisposable
    {
        string fileUrl;
        EgaHtmlCallbackDelete callback;
        Timer tmr;

        public EgaHtmlItemDelete(string _url, EgaHtmlCallbackDelete _callback)
        {
            this.fileUrl = _url;
            this.callback = _callback;
            tmr = new Timer(OnTimerTick);
        }

        void OnTimerTick(Object data)
        {
        }

        public void GetParams(out String url, out String fileName, out String fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
        {
            // The delete flag marks this request for HtmlQueue as a removal, with a two-minute
            // timeout.
            delete = true;
            isLocalFile = false;
            url = fileUrl;
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 2, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool ok = response != null && response.IsSuccessStatusCode;
            // A 500 response still has its body read so the server's error text reaches the log;
            // other failures log an empty body.
            bool body_ok = ok || ((response != null) && (response?.StatusCode == HttpStatusCode.InternalServerError));
            string respBody = null;

            try
            {
                if(body_ok)
                {
                    respBody = response.Content.ReadAsStringAsync().Result;
                }
                if(ok)
                {
                    logger.Log.InfoFormat("Delete - успешно: {0}", respBody);
                }
                else
                {
                    logger.Log.ErrorFormat("Delete - ошибка: {0}", respBody);
                }
            }
            catch(Exception e)
            {
                ok = false;
                logger.Log.Error("Delete: err", e);
            }

            // Runs under the same lock as Dispose, so the callback cannot be invoked after Dispose
            // has cleared it.
            lock(tmr)
            {
                if(callback != null)
                    callback(ok);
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
