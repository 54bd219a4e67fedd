/*
 * Downloads one order through an HTML queue and turns it into a UniTask for the controller.
 * GetParams describes a plain GET of taskUrl with a two-minute timeout, no file to send and
 * nothing to delete. The queue then calls Proceed with the response, and Proceed parses the body
 * as XML and passes the root element, the FSRAR ID and the callback to AddUnitask. A missing or
 * failed response is only logged.
 */
using System;
using System.Net.Http;
using System.Xml;

namespace Zensania.Queue
{
    /// <summary>
    /// Загрузка поручения и запуск его выполнения
    /// </summary>
    class TaskOrderItem : IHtmlQueueItem
    {
        EgaController ctrl;
        String fsrarID;
        String taskUrl;
        UniTaskCallback callback;

        public TaskOrderItem(EgaController _ctrl, String fsrar_ID, String _url, UniTaskCallback _callback)
        {
            ctrl = _ctrl;
            fsrarID = fsrar_ID;
            taskUrl = _url;
            callback = _callback;
        }

        public void GetParams(out String url, out String fileName, out String fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
        {
            delete = false;
            isLocalFile = false;
            url = taskUrl;
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 2, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            try
            {
                if(response == null || !response.IsSuccessStatusCode)
                {
                    logger.Log.ErrorFormat("TaskOrder: не удалось загрузить поручение {0}", taskUrl);
                    return;
                }
                XmlDocument doc = new XmlDocument();
                // Result blocks this thread until the body is read. Invalid XML throws here and is
                // logged by the catch below.
                doc.LoadXml(response.Content.ReadAsStringAsync().Result);
                ctrl.AddUnitask(new UniTask(ctrl, fsrarID, doc.DocumentElement, callback));
            }
            catch(Exception e)
            {
                logger.Log.Error("TaskOrder: " + taskUrl, e);
            }
        }
    }
}
