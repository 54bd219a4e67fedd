using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Xml;

namespace Zensania.Queue {
    /// <summary>Класс для парсинга uid-ответа</summary>
    class EgaUidParser : IDisposable, IHtmlQueueItem {
        /// <summary>Период проверки документа</summary>
        const int cUidParserStepWait = 45 * 1000;

        /// <summary>Сохраненные тикеты ЕГАИС</summary>
        Dictionary<string, EgaUidParserItem> uids;
        /// <summary>Очередь задач</summary>
        HtmlQueue queue;

        /// <summary>Периодический таймер для проверки очереди</summary>
        Timer tmr;
        /// <summary>True - таймер включен</summary>
        bool timerOn;

        public EgaUidParser(HtmlQueue _queue) {
            queue = _queue;

            uids = new Dictionary<string, EgaUidParserItem>(4);

            tmr = new Timer(OnTimerTick);
            timerOn = false;
        }
        public void Dispose() {
            lock(uids) {
                tmr.Dispose();
                tmr = null;
                queue = null;
                uids.Clear();
            }
        }
        void OnTimerTick(object data) {
            //Необходимо делать запрос
            lock(uids) {
                //Проверяем вызов
                if(tmr == null) return;
                //Проверяем наличие данных для отправки
                if(uids.Count > 0) queue.Enqueue(this);
                //Выключаем таймер, если пора
                __LOCK_UpdateTimer(true);
            }
        }
        /// <summary>Обновление таймера</summary>
        /// <param name="fromTick">Вызов из таймера</param>
        void __LOCK_UpdateTimer(bool fromTick) {
            if(fromTick || !timerOn) {
                if(timerOn = uids.Count > 0) tmr.Change(cUidParserStepWait, -1);
            }
        }

        public void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile) {
            delete = false;
            isLocalFile = false;
            url = "opt/out";
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 2, 0);
        }
        public void Proceed(HttpResponseMessage response) {
            bool success = response != null && response.IsSuccessStatusCode;
            string rspData = null;
            XmlDocument xDoc = null;
            try {
                if(success) {
                    //Получаем XML
                    rspData = response.Content.ReadAsStringAsync().Result;
                    //Привращаем в документ
                    xDoc = new XmlDocument();
                    xDoc.LoadXml(rspData);
                }
            }
            catch(Exception ex) {
                success = false;
                xDoc = null;
                logger.Log.Error("Parser: read XML", ex);
            }

            if(xDoc != null) {
                //Сюда сохраняем тикет и описание
                string uid = null;
                string url = null;
                EgaUidParserItem item = null;

                lock(uids) {
                    //Проверяем вызов
                    if(tmr == null) return;

                    EgaUidParserCallback callback = null;
                    //Обработка ответа
                    foreach(var _item in uids) {
                        //Ищем адрес для receipt_id из _item
                        XmlNodeList urlNodes = xDoc.SelectNodes("//url[@replyId=\"" + _item.Key + "\"]");
                        foreach(XmlNode uNode in urlNodes) {
                            //Сохраняем запись
                            uid = _item.Key;
                            item = _item.Value;
                            url = (new Uri(uNode.InnerText)).AbsolutePath;
                            //Проверяем существование записи (а вдруг в том же ответе несколько ссылок?)
                            if(uid != null && item != null && item.CheckUrl(url)) callback = item.callback;
                        }
                        if(callback != null) break;
                    }
                    if(callback != null) {
                        uids.Remove(uid);
                        //Флаг - признак ответа (да - ответ, нет - тикет)
                        bool notTicket = item.urls.Count != 1 || !url.Contains("Ticket");
                        //Шлем конечный ответ выполненного задания!
                        callback(notTicket, item.urls, true);
                    }
                    else {
                        //Нет элементов, которым надо сообщить
                        //Проверяем таймауты ожидания
                        bool timerResult = false;

                        DateTime now = DateTime.Now;
                        foreach(var _kv in uids) {
                            uid = _kv.Key;
                            item = _kv.Value;
                            if(item.CheckTimeout(now, out timerResult)) {
                                callback = item.callback;
                                break;
                            }
                        }

                        if(callback != null) {
                            uids.Remove(uid);
                            callback(true, item.urls, timerResult);
                        }
                    }
                }
            }
        }

        /// <summary>Добавляем строку к проверке</summary>
        /// <param name="uid">Тикет</param>
        /// <param name="callback">Callback для сообщения</param>
        /// <param name="replCount">[ 1, INF/1] Количество требуемых ссылок</param>
        /// <param name="cancel_sec">[   0/1800] Таймаут до отказа ожидания ссылок (sec), по достижениии которого считается, что документ не вернул ответ</param>
        /// <param name="minCount">[-1/replCount] Количество ссылок, дождавшись которого можно сообщать callback (по достижениии wait_timeout)</param>
        /// <param name="wait_sec">[   0/cancel] Таймаут до возможности выдачи оповещения по достижнии минимума (sec)</param>
        public void AddItem(string uid, EgaUidParserCallback callback
            , int replCount = 1
            , int cancel_sec = 30 * 60
            , int minCount = -1
            , int wait_sec = 0) {

            lock(uids) {
                //Проверяем вызов
                if(tmr == null) return;
                uids[uid] = new EgaUidParserItem(uid, callback, replCount, cancel_sec, minCount, wait_sec);
                //Включаем таймер если пора
                __LOCK_UpdateTimer(false);
            }
        }
        /// <summary>Удаляет ожидание ответа по ссылке</summary>
        /// <param name="uid">Уникальный идентификатор</param>
        public void RemoveItem(string uid) {
            lock(uids) {
                //Проверяем вызов
                if(tmr == null) return;
                uids.Remove(uid);
            }
        }
    }
}
