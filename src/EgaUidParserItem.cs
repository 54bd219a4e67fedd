using System;
using System.Collections.Generic;

namespace Zensania.Queue {
    delegate void EgaUidParserCallback(bool notTicket, List<string> urls, bool success);

    /// <summary>Элемент парсера</summary>
    class EgaUidParserItem {
        /// <summary>Уникальный идентификатор</summary>
        string uid;
        /// <summary>Адрес для сообщения</summary>
        public EgaUidParserCallback callback;

        /// <summary>Сколько еще необходимо получить урлов</summary>
        int needReplCount;
        /// <summary>Сколько было получено минимально прежде окончания</summary>
        int minReplCount;
        /// <summary>Список ссылок, найденных по данному документу</summary>
        public List<string> urls;
        /// <summary>Момент времени после которого чекать завершение независимо от минимального ожидания (cancel)</summary>
        DateTime cancel_timeout;
        /// <summary>Момент времени до которого ждать минимум количества (wait)</summary>
        DateTime wait_timeout;

        /// <summary>Конструктор</summary>
        /// <param name="_uid">Тикет</param>
        /// <param name="_callback">Callback для сообщения клиенту</param>
        /// <param name="replCount">[ 1, INF/1] Количество требуемых ссылок</param>
        /// <param name="cancel_sec">[   0/1800] Таймаут до отказа ожидания ссылок (sec), по достижениии которого считается, что документ не вернул ответ</param>
        /// <param name="minCount">[-1/replCount] Количество ссылок, дождавшись которого можно сообщать callback (по достижениии wait_timeout)</param>
        /// <param name="wait_sec">[   0/cancel] Таймаут до возможности выдачи оповещения по достижнии минимума (sec)</param>
        public EgaUidParserItem(string _uid, EgaUidParserCallback _callback
            , int replCount = 1
            , int cancel_sec = 30 * 60
            , int minCount = -1
            , int wait_sec = 0) {

            uid = _uid;
            callback = _callback;

            needReplCount = replCount;
            minReplCount = (minCount < 0 || minCount > needReplCount) ? needReplCount : minCount;

            urls = new List<string>(2);

            //Обработка параметров
            cancel_sec = (cancel_sec <= 0) ? 30 * 60 : cancel_sec;
            wait_sec = (wait_sec <= 0 || wait_sec > cancel_sec) ? cancel_sec : wait_sec;

            wait_timeout = DateTime.Now.AddSeconds(wait_sec);
            cancel_timeout = DateTime.Now.AddSeconds(cancel_sec);
        }

        /// <summary>Проверка ссылки</summary>
        /// <param name="url">Ссылка</param>
        /// <returns>True - достигнуто необходимое количество</returns>
        public bool CheckUrl(string url) {
            //Проверяем наличие данной ссылки
            foreach(string u in urls) if(string.Equals(u, url, StringComparison.CurrentCultureIgnoreCase)) return false;

            //Запоминаем ссылку
            urls.Add(url);

            //Проверяем достижение необходимого количества
            minReplCount--;
            return --needReplCount <= 0;
        }
        /// <summary>Проверка завершения состояния ожидания</summary>
        /// <param name="_now">Момент времени для проверки</param>
        /// <param name="success">True - запрос завершился достаточным количествами ответов</param>
        /// <returns>True - настало время вызвать Callback</returns>
        public bool CheckTimeout(DateTime _now, out bool success) {
            //Достижение минимума
            if((success = (minReplCount <= 0))) {
                //Достигнут минимум ответов, проверяем таймаут минимального ожидания
                if(wait_timeout <= _now) return true;
            }

            //Таймаут приёма документа
            return cancel_timeout <= _now;
        }
    }
}
