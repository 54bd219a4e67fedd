using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zensania.Queue {
    /// <summary>Этапы задачи</summary>
    enum EgaTaskState { etBeforeS1, etS1Waiting, etS2Waiting, etS3Waiting, etSDelWaiting, etDisposing }

    /// <summary>Класс запросов к ЕГАИС</summary>
    class EgaTask : IDisposable {

        #region Параметры задач

        /// <summary>Стандартный таймаут перезапуска</summary>
        const int cTaskRestartDef = 500;
        /// <summary>Таймаут перезапуска после успешного запроса</summary>
        const int cTaskRestartNew = 21960;

        /// <summary>Базовый таймаут для задачи 24</summary>
        const int cTask24RestartLong = 60;
        /// <summary>Таймаут перезапуска после успешного запроса для 24 задачи</summary>
        const int cTask24RestartNew = 43560;

        #endregion

        /// <summary>Состояние задачи</summary>
        EgaTaskState state;

        /// <summary>ID запроса</summary>
        int reqID;
        /// <summary>Станция</summary>
        string fsrarID;

        /// <summary>Контроллер</summary>
        EgaController ctrl;

        /// <summary>Таймер для задачи</summary>
        System.Threading.Timer tmr;

        /// <summary>Первый пункт задачи</summary>
        EgaHtmlItemS1 s1;
        /// <summary>Третий пункт задачи</summary>
        EgaHtmlItemS3 s3;
        /// <summary>Удалить документ с сервера</summary>
        EgaHtmlItemDelete s4;

        /// <summary>Последний URL запроса</summary>
        string lastUrl;
        /// <summary>Конструктор задачи</summary>
        /// <param name="req_ID">ID запроса</param>
        /// <param name="fsrar_ID">Код станции ФСРАР</param>
        /// <param name="_ctrl">Контроллер</param>
        public EgaTask(int req_ID, string fsrar_ID, EgaController _ctrl) {
            reqID = req_ID;
            fsrarID = fsrar_ID;
            ctrl = _ctrl;

            state = EgaTaskState.etBeforeS1;

            tmr = new System.Threading.Timer(OnTimerTick);

            //Устанавливаем таймаут перезапуска
            __LOCK_Restart(15);
        }

        public void Dispose() {
            lock(tmr) {
                tmr.Dispose();

                __LOCK_AllClose();

                state = EgaTaskState.etDisposing;
                ctrl = null;
            }
        }
        /// <summary>Обработка события таймера</summary>
        /// <param name="data"></param>
        void OnTimerTick(object data) {
            lock(tmr) {
                //Проверяем вызов
                if(state != EgaTaskState.etBeforeS1) return;
                //Создаем объект данных первого пункта
                s1 = new EgaHtmlItemS1(reqID, fsrarID, S1Callback);
                //Вносим данные в общую очередь
                ctrl.Queue.Enqueue(s1);
                //Устанавливаем состояние задачи
                state = EgaTaskState.etS1Waiting;
            }
        }
        /// <summary>Устанавливает таймаут до перезапуска и метку запуска именно на время</summary>
        /// <param name="timerSec">[sec] Таймаут до следующего запуска</param>
        void __LOCK_Restart(int timerSec = cTaskRestartDef) {
            __LOCK_AllClose();
            state = EgaTaskState.etBeforeS1;
            tmr.Change(timerSec * 1000, -1);
        }
        /// <summary>Закрываем пункты отмененной задачи</summary>
        void __LOCK_AllClose() {
            switch(state) {
                case EgaTaskState.etS1Waiting:
                    __LOCK_S1Close();
                    break;
                case EgaTaskState.etS2Waiting:
                    __LOCK_S2Close();
                    break;
                case EgaTaskState.etS3Waiting:
                    __LOCK_S3Close();
                    break;
                case EgaTaskState.etSDelWaiting:
                    __LOCK_S4Close();
                    break;
            }
        }
        void __LOCK_S1Close() {
            if(s1 != null) s1.Dispose();
            s1 = null;
        }
        void __LOCK_S2Close() {
        }
        void __LOCK_S3Close() {
            if(s3 != null) s3.Dispose();
            s3 = null;
        }
        void __LOCK_S4Close() {
            if(s4 != null) s4.Dispose();
            s4 = null;
        }
        /// <summary>Callback первого этапа</summary>
        /// <param name="success">True - успешно</param>
        /// <param name="UID">Уникальный идентификатор</param>
        void S1Callback(bool success, string UID) {
            lock(tmr) {
                //Проверяем вызов
                if(state == EgaTaskState.etDisposing) return;
                if(state != EgaTaskState.etS1Waiting) {
                    //Странное поведение
                    logger.Log.ErrorFormat("Task-{0}: S1Callback state={1}", reqID, state);
                    __LOCK_Restart();
                    return;
                }

                //Проверяем параметры вызова
                if(!success) {
                    //Определяем стандартный интервал для повтора запроса
                    int dt = cTaskRestartDef;
                    if(UID != null) {
                        System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"Повторите отправку документа через (\d+) сек", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        System.Text.RegularExpressions.Match m = re.Match(UID);
                        if((success = m.Success) && int.TryParse(m.Groups[1].Value, out dt)) {
                            //Есть текст ошибки, с указанием другого интервала запросов
                            //Корректируем полученное время
                            dt += 5;
                            if(dt < 15) dt = 15;
                            if(dt > cTaskRestartDef) dt = cTaskRestartDef;
                        }
                    }

                    logger.Log.DebugFormat("Task-{0}: повтор запрос через (сек): {1}", reqID, dt);
                    //Перезапускаем задачу
                    __LOCK_Restart(dt);
                    return;
                }

                //Закрываем первый пункт
                __LOCK_S1Close();

                //Устанавливаем тикет для парсинга
                ctrl.Parser.AddItem(UID, UidCallback);

                logger.Log.InfoFormat("Task-{0}: успешный запрос, ID={1}", reqID, UID);

                //Переключаемся на следующий этап
                state = EgaTaskState.etS2Waiting;
            }
        }
        /// <summary>Callback второго этапа - парсинга ссылки</summary>
        /// <param name="notTicket">True - получен ответ, а не билет</param>
        /// <param name="_url">Ссылки для загрузки</param>
        /// <param name="success">True - успешно</param>
        void UidCallback(bool notTicket, List<string> _url, bool success) {
            lock(tmr) {
                //Проверяем вызов
                if(state == EgaTaskState.etDisposing) return;
                if(state != EgaTaskState.etS2Waiting) {
                    //Странное поведение
                    logger.Log.ErrorFormat("Task-{0}: UidCallback state={1}", reqID, state);
                    __LOCK_Restart();
                    return;
                }

                //Проверяем наличие ссылок
                if(_url.Count <= 0) {
                    //В принципе, такое никогда не случится...
                    logger.Log.ErrorFormat("Task-{0}: UidCallback url.count=0", reqID);
                    __LOCK_Restart();
                    return;
                }
                //Проверяем признак успешности
                if(!success) {
                    logger.Log.ErrorFormat("Task-{0}: UidCallback success=false", reqID);
                    __LOCK_Restart();
                    return;
                }

                //Запоминаем адрес ссылки для парсинга
                string url = _url[0];

                //Смотрим что получено - билет или ответ
                if(!notTicket) {
                    int dtRestart;
                    if(reqID != 24) {
                        //Обычный таймаут перезапуска для не 24-х задач
                        dtRestart = 65 - DateTime.Now.Minute;
                        if(dtRestart > 35) dtRestart = 35;
                        if(dtRestart < 5) dtRestart = 5;
                    }
                    else {
                        //Для 24 задачи таймаут перезапуска другой
                        dtRestart = cTask24RestartLong;
                    }

                    logger.Log.DebugFormat("Task-{0}: Повтор запроса через (сек): {1}, тикет ответа: {2}", reqID, cTask24RestartLong * dtRestart, url);

                    //Перезапускаем задачу
                    __LOCK_Restart(cTask24RestartLong * dtRestart);
                    return;
                }

                //Закрываем предыдущие пункты
                __LOCK_S2Close();

                //Для 24 задачи запоминаем адрес ссылки. Таким способом совершенно не обрабатываем
                //состояние документов, а просто выкачиваем их по очереди
                if(reqID == 24) lastUrl = url;

                logger.Log.InfoFormat("Task-{0}: запрос обработан, адрес ответа: {1}", reqID, url);

                //Создаем объект данных третьего пункта
                s3 = new EgaHtmlItemS3(string.Format("task{0}-{1}-", reqID, fsrarID), url, S3Callback, "xml", false);
                //Вносим данные в общую очередь
                ctrl.Queue.Enqueue(s3);
                //Устанавливаем состояние задачи
                state = EgaTaskState.etS3Waiting;
            }
        }
        /// <summary>Callback третьего этапа - загрузки ссылки в файл</summary>
        /// <param name="success">True - успешно</param>
        /// <param name="fName">Файл с ответом</param>
        void S3Callback(bool success, string fName) {
            //Флаг для удаления файла, если файл был загружен с ошибками - отмечаем для удаления
            string fNameDel = null;

            lock(tmr) {
                //Проверяем вызов
                if(state == EgaTaskState.etDisposing) return;
                if(state != EgaTaskState.etS3Waiting) {
                    //Странное поведение
                    logger.Log.ErrorFormat("Task-{0}: S3Callback state={1}", reqID, state);
                    __LOCK_Restart();
                }
                //Проверяем успешность загрузки
                else if(!success) {
                    //Ошибка, повтор запрос в стандартный интервал
                    logger.Log.DebugFormat("Task-{0}: не удалось загрузить ответ в файл {1}", reqID, fName);

                    //Помечаем файл на удаление
                    fNameDel = fName;

                    //Повторяем запрос
                    __LOCK_Restart();
                }
                else {
                    //Загрузка документа прошла успешно, выполняем операции с документом
                    logger.Log.InfoFormat("Task-{0}: ответ загружен в файл {1}", reqID, fName);

                    //Добавляем документ для почтовой очереди
                    ctrl.Mails.Enqueue(new MailQueueItem(
                        string.Format("Ega_srvc: {0} Task-{1}", ctrl.GetFsrarStation(true), reqID), //Тема
                        string.Format("{0}{3}{3}Task:{1}  {2}", ctrl.GetFsrarStation(false), reqID, ctrl.GetMainInfo(), Environment.NewLine), //Тело письма
                        fName           //Загруженный документ
                        ));

                    if(reqID == 24) {
                        //Для 24 задачи идем дальше - удаляем документ с сервера, а повторный запрос
                        //будет сделан после удаления документа с сервера
                        //Создаем 4 пункт задачи
                        s4 = new EgaHtmlItemDelete(lastUrl, SDelCallback);
                        //Помещаем в очередь
                        ctrl.Queue.Enqueue(s4);
                        //Устанавливаем состояние задачи
                        state = EgaTaskState.etSDelWaiting;
                    }
                    else {
                        //Обычный перезапуск задачи

                        //Расчитываем уникальный таймаут для перезапуска после удачного запроса
                        int dtRestart = reqID == 24 ? cTask24RestartNew : cTaskRestartNew;
                        logger.Log.InfoFormat("Task-{0}: новый запрос через (сек): {1}", reqID, dtRestart);

                        //Перезапускаем задачу
                        __LOCK_Restart(dtRestart);
                    }
                }
            }

            //Из-за особенностей блокировок удаление файла надо делать только после выхода из блока lock
            if(!string.IsNullOrWhiteSpace(fNameDel)) {
                try {
                    System.IO.File.Delete(fNameDel);
                }
                catch(Exception ex) {
                    logger.Log.Error(string.Format("Task-{0}: no file to delete", reqID), ex);
                }
            }
        }
        /// <summary>Обработчик удаления файла на сервере для 24 задачи</summary>
        /// <param name="success"></param>
        void SDelCallback(bool success) {
            lock(tmr) {
                //Проверяем вызов
                if(state == EgaTaskState.etDisposing) return;
                if(state != EgaTaskState.etSDelWaiting) {
                    //Странное поведение
                    logger.Log.ErrorFormat("Task-{0}: S4Callback state={1}", reqID, state);
                    __LOCK_Restart();
                    return;
                }

                //Проверяем успешность удаления документа
                if(!success) {
                    logger.Log.DebugFormat("Task-{0}: не удалось удалить документ с сервера", reqID);
                    int dtRestart = reqID == 24 ? cTask24RestartNew : cTaskRestartNew;
                    logger.Log.InfoFormat("Task-{0}: новый запрос через (сек): {1}", reqID, dtRestart);
                    __LOCK_Restart(dtRestart);
                    return;
                }

                logger.Log.InfoFormat("Task-{0}: документ успешно удален с сервера", reqID);

                //Обычный перезапуск задачи

                //Расчитываем уникальный таймаут для перезапуска после удачного запроса
                int dtRestart_1 = reqID == 24 ? cTask24RestartNew : cTaskRestartNew;
                logger.Log.InfoFormat("Task-{0}: новый запрос через (сек): {1}", reqID, dtRestart_1);

                //Перезапускаем задачу
                __LOCK_Restart(dtRestart_1);
            }
        }
    }
}
