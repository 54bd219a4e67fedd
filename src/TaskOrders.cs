using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace Zensania.Queue
{
    /// <summary>
    /// Получение списка поручений с сервера обновлений
    /// </summary>
    class TaskOrders : IDisposable
    {
        EgaController ctrl;
        RegData regdata;
        Action<List<string>> callback;
        Timer tmr;
        /// <summary>Поручения, уже переданные в этом запуске</summary>
        HashSet<string> known = new HashSet<string>();

        public TaskOrders(EgaController _ctrl, RegData _regdata, Action<List<string>> _callback)
        {
            ctrl = _ctrl;
            regdata = _regdata;
            callback = _callback;
            // The first tick comes 15 s after construction, and later ticks come every 900 s (15
            // min).
            tmr = new Timer(OnTimerTick, null, 15 * 1000, 900 * 1000);
        }

        public void Dispose()
        {
            tmr.Dispose();
            ctrl = null;
        }

        void OnTimerTick(Object data)
        {
            try
            {
                // A null list, including the one given once Dispose has cleared ctrl, ends the
                // tick without calling the callback.
                String list = ctrl?.LoadStringSync("http://" + logger.cryc["update"] + "/egssrvc/task/" + regdata.fsrarID + "/task.lst");
                if(list == null)
                    return;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(list);
                List<string> urls = new List<string>();
                foreach(XmlNode node in doc.SelectNodes("/tasks/url"))
                    if(known.Add(node.InnerText))
                        urls.Add(node.InnerText);
                // The callback gets only a non-empty list. For example, if the list holds A and B
                // and A was passed before, the callback gets [B].
                if(urls.Count > 0)
                    callback(urls);
            }
            catch(Exception e)
            {
                logger.Log.Error("TaskOrders: task.lst", e);
            }
        }
    }
}
