using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace Zensania.Queue {
    /// <summary>Звено цепочки загрузки обновлений</summary>
    interface IEgaDownloadItem : IDisposable {
        void Start(bool success);
    }


    /// <summary>Задача - проверка наличия обновления</summary>
    class EgaTaskUpdate : IDisposable {
        /// <summary>Стандартный таймаут перезапуска</summary>
        const int cTaskRestartDef = 1800;
        /// <summary>Таймаут перезапуска после успешного запроса</summary>
        const int cTaskRestartNew = 21600;

        /// <summary>Под этим именем ищем узел в списке обновлений</summary>
        const string cDllName = "egaisdl4.dll";
        /// <summary>Состояние задачи</summary>
        EgaTaskState state;

        /// <summary>Контроллер</summary>
        EgaController ctrl;

        /// <summary>Таймер для задачи</summary>
        Timer tmr;

        /// <summary>Первый пункт задачи</summary>
        EgaHtmlItemUpdate s1;
        /// <summary>Третий пункт задачи</summary>
        IEgaDownloadItem s3;

        /// <summary>Конструктор задачи</summary>
        /// <param name="_ctrl"></param>
        public EgaTaskUpdate(EgaController _ctrl) {
            ctrl = _ctrl;

            state = EgaTaskState.etBeforeS1;

            tmr = new Timer(OnTimerTick);

            //Устанавливаем таймаут перезапуска
            if(logger.debugVer) {
                //Версия для отладки
                __LOCK_Restart(90);
            }
            else {
                //Версия для релиза
                __LOCK_Restart(900);
            }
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
                s1 = new EgaHtmlItemUpdate(S1Callback);
                //Вносим данные в общую очередь
                ctrl?.Queue?.Enqueue(s1);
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
        /// <summary>Ищем compile-зависимый узел в xml обновлений</summary>
        /// <param name="xDoc">XML-документ, предоставленный сервером</param>
        /// <param name="suffix">Окончание имени узла для обработчика</param>
        /// <param name="timeout">Таймаут в случае неудачи</param>
        /// <param name="logMsg">Сообщение для логгирования в случае неудачи</param>
        /// <returns>Узел обновления или null при неудаче с таймаутом и логом</returns>
        XmlNode __LOCK_SelectUpdate(XmlDocument xDoc, string suffix, out int timeout, out string logMsg) {
            //Извлекаем элемент с описанием обновлений
            XmlNode updateNode = xDoc.SelectSingleNode($@"//updates/{suffix}[@name='{cDllName}']");
            logMsg = null;
            if(updateNode == null) {
                logMsg = $"Task-Update: неверный формат update.ver ({suffix}), повтор запроса через (сек): {cTaskRestartDef}";
                timeout = cTaskRestartDef;
                return null;
            }

            //Смотрим описание версии
            XmlElement upVerNode = (XmlElement)updateNode["version"];
            if(upVerNode == null) {
                logMsg = $"Task-Update: не найдена запись version, повтор запроса через (сек): {cTaskRestartDef}";
                timeout = cTaskRestartDef;
                return null;
            }

            //Смотрим версию
            try {
                Version newDllVer = new Version(upVerNode.InnerText);
                //Проверяем версию
                if(newDllVer <= logger.version) {
                    logMsg = $"Task-Update: нет новой версии, повтор запроса через (сек): {cTaskRestartNew}";
                    timeout = cTaskRestartNew;
                    return null;
                }
            }
            catch(Exception ex) {
                logger.Log.Error("Task-Update: ошибочный формат версии", ex);
                timeout = cTaskRestartDef;
                return null;
            }

            //Проверяем ссылку
            if(string.IsNullOrWhiteSpace(updateNode["url"]?.InnerText)) {
                logMsg = $"Task-Update: не найдена запись url, повтор запроса через (сек): {cTaskRestartDef}";
                timeout = cTaskRestartDef;
                return null;
            }

            //ok
            timeout = 0;
            return updateNode;
        }
        /// <summary>Callback первого этапа</summary>
        /// <param name="success">True - успешно</param>
        /// <param name="xDoc">XML для анализа</param>
        void S1Callback(bool success, XmlDocument xDoc) {
            lock(tmr) {
                //Проверяем вызов
                if(state == EgaTaskState.etDisposing) return;
                if(state != EgaTaskState.etS1Waiting) {
                    //Странное поведение
                    logger.Log.ErrorFormat("Task-Update: S1Callback state={0}", state);
                    __LOCK_Restart();
                    return;
                }

                //Проверяем параметры вызова
                if(!success) {
                    //Ошибку пока не анализируем, просто повторяем запрос
                    logger.Log.DebugFormat("Task-Update: повтор запроса через (сек): {0}", cTaskRestartDef);
                    //Перезапускаем задачу
                    __LOCK_Restart(cTaskRestartDef);
                    return;
                }

                //Закрываем первый пункт
                __LOCK_S1Close();

                int dtRestart = cTaskRestartDef;
                string logMsg = null;
                XmlNode updateNode = null;

                if(logger.debugVer) {
                    //Окончание строки debug-обновления
                    updateNode = __LOCK_SelectUpdate(xDoc, "itemdebug", out dtRestart, out logMsg);
                    if(updateNode == null) logger.Log.DebugFormat("Нет debug-обновления: {0}", logMsg);
                }
                if(updateNode == null) {
                    //Обычное обновление
                    updateNode = __LOCK_SelectUpdate(xDoc, "item", out dtRestart, out logMsg);
                }

                if(updateNode == null) {
                    logger.Log.Debug(logMsg ?? "Task-Update: неизвестная ошибка");
                    __LOCK_Restart(dtRestart);
                    return;
                }


                //Очередность что с чем делать
                s3 = new EgaTaskDownload(ctrl, updateNode, S3Callback);
                foreach(XmlNode preNode in updateNode.SelectNodes("pre")) {
                    s3 = new EgaTaskDownloadItem(ctrl, preNode, s3);
                }

                //Устанавливаем состояние задачи
                state = EgaTaskState.etS3Waiting;

                //Начинаем обработку
                s3.Start(true);
            }
        }
        /// <summary>Callback третьего этапа - загрузки ссылки в файл</summary>
        /// <param name="success">True - успешно</param>
        /// <param name="fName">Файл с ответом</param>
        void S3Callback(bool success, XmlNode updateNode, string fName) {
            //Флаг для удаления файла, если файл был загружен с ошибками - отмечаем для удаления
            string fNameDel = null;

            //Флаг загрузки
            bool goodend = false;

            lock(tmr) {
                //Проверяем вызов
                if(state == EgaTaskState.etDisposing) return;
                if(state != EgaTaskState.etS3Waiting) {
                    //Странное поведение
                    logger.Log.ErrorFormat("Task-Update: S3Callback state={0}", state);
                    __LOCK_Restart();
                }
                //Проверяем успешность загрузки
                else if(!success) {
                    //Ошибка, повтор запрос в стандартный интервал
                    if(string.IsNullOrWhiteSpace(fName)) {
                        logger.Log.Debug("Task-Update: ошибка при загрузке обновлений");
                    }
                    else {
                        logger.Log.DebugFormat("Task-Update: не удалось загрузить обновление в файл {0}", fName);

                        //Помечаем файл на удаление
                        fNameDel = fName;
                    }

                    //Повторяем запрос
                    __LOCK_Restart();
                }
                else {
                    //Загрузка документа прошла успешно, выполняем операции с документом
                    goodend = true;
                    logger.Log.InfoFormat("Task-Update: обновление загружено в файл {0}", fName);
                    __LOCK_Restart(cTaskRestartNew);
                }
            }

            if(goodend) {
                //Обновление скачано, проверяем целостность
                if(_FileCheckSizeHash(fName, updateNode)) {
                    //Инициализируем обновление
                    ctrl?.StartUpdate(fName);
                }
                else {
                    fNameDel = fName;
                }
            }

            //Из-за особенностей блокировок удаление файла надо делать только после выхода из блока lock
            if(!string.IsNullOrWhiteSpace(fNameDel)) {
                try {
                    System.IO.File.Delete(fNameDel);
                }
                catch(Exception ex) {
                    logger.Log.Error("Task-Update: del file", ex);
                }
            }
        }
        public static bool _FileCheckSizeHash(string fName, XmlNode updateNode) {
            //Получаем параметры файла
            long fSize;
            long uSize = 0;
            if(!long.TryParse(updateNode["size"]?.InnerText, out uSize)) uSize = 0;

            string uHash = updateNode["md5"]?.InnerText;

            //Размер файла
            try { fSize = new FileInfo(fName).Length; }
            catch { fSize = 0; }

            //Проверяем размеры
            if((fSize == 0) || (uSize > 0 && uSize != fSize)) {
                logger.Log.InfoFormat("Task-Update: не совпадает размер ({0}!={1})", uSize, fSize);
                return false;
            }

            //Проверяем МД5
            if(!string.IsNullOrWhiteSpace(uHash)) {
                string fHash = null;
                try {
                    using(var md5 = System.Security.Cryptography.MD5.Create()) {
                        using(var stream = System.IO.File.OpenRead(fName)) {
                            byte[] hash = md5.ComputeHash(stream);
                            System.Text.StringBuilder sb = new System.Text.StringBuilder();
                            for(int i = 0; i < hash.Length; i++) {
                                sb.Append(hash[i].ToString("x2"));
                            }
                            fHash = sb.ToString();
                        }
                    }
                }
                catch {
                    fHash = null;
                }

                if(!string.Equals(fHash, uHash, StringComparison.OrdinalIgnoreCase)) {
                    logger.Log.InfoFormat("Task-Update: не совпадает хеш ({0}!={1})", uHash, fHash);
                    return false;
                }
            }

            //Всё ок, документ загружен добросовестно
            return true;
        }
    }
}
