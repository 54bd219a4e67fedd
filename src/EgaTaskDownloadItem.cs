using System;
using System.IO;
using System.Xml;

namespace Zensania.Queue {
    /// <summary>Загрузка файла из пакета обновлений</summary>
    class EgaTaskDownloadItem : IDisposable, IEgaDownloadItem {
        /// <summary>Контроллер</summary>
        EgaController ctrl;
        /// <summary>Описание обновления в пакете</summary>
        XmlNode preNode;
        /// <summary>Контроллер следующего файла</summary>
        IEgaDownloadItem nextItem;

        /// <summary>Пункт загрузки файла</summary>
        EgaHtmlItemS3 s3;

        /// <summary>Конструктор</summary>
        /// <param name="_ctrl"></param>
        public EgaTaskDownloadItem(EgaController _ctrl, XmlNode _preNode, IEgaDownloadItem _nextItem) {
            ctrl = _ctrl;
            preNode = _preNode;
            nextItem = _nextItem;
        }
        public void Dispose() {
            if(nextItem != null) nextItem.Dispose();
            nextItem = null;

            ctrl = null;
            preNode = null;
            if(s3 != null) s3.Dispose();
            s3 = null;
        }
        /// <summary>Полный путь файла внутри каталога библиотеки</summary>
        /// <param name="fname">Имя файла из описания обновления</param>
        /// <returns>Полный путь или null, если путь выходит за пределы каталога</returns>
        static string _ResolveDest(string fname) {
            try {
                string baseDir = Path.GetFullPath(string.IsNullOrEmpty(logger.dirPath) ? "." : logger.dirPath);
                string full = Path.GetFullPath(Path.Combine(baseDir, fname));
                string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch(Exception) {
                return null;
            }
        }
        //Обновление одного файла
        /// <summary>Проверка файла и его загрузка</summary>
        /// <param name="goNext">Флаг перехода к следующему файлу в загрузке</param>
        /// <returns>Успешность действий</returns>
        bool _CheckAndDownload(out bool goNext) {
            goNext = true;

            //Адрес загрузки и имя конечного файла
            string url = preNode["url"]?.InnerText;
            string dest = preNode["fname"]?.InnerText;
            //Проверяем входные параметры
            if(string.IsNullOrWhiteSpace(url)) {
                logger.Log.Debug("TaskDownloadItem: пустой параметр url");
                return false;
            }
            if(string.IsNullOrWhiteSpace(dest)) {
                logger.Log.Debug("TaskDownloadItem: пустой параметр fname");
                return false;
            }
            dest = _ResolveDest(dest);
            if(dest == null) {
                logger.Log.Debug("TaskDownloadItem: недопустимый параметр fname");
                return false;
            }


            //Проверяем наличие параметра override
            if(string.IsNullOrWhiteSpace(preNode["override"]?.InnerText)) {
                //Перезапись не разрешена, проверяем наличие файла
                if(File.Exists(dest)) {
                    logger.Log.DebugFormat("TaskDownloadItem: файл уже существует: {0}", dest);
                    return true;
                }
            }

            //Начинаем загрузку файла
            logger.Log.InfoFormat("TaskDownloadItem: скачиваем обновление: {0}", url);

            //Создаем пункт загрузки файла
            s3 = new EgaHtmlItemS3("updateitem-", url, S3Callback, "bin", true);

            //Вносим пункт в очередь
            ctrl.Queue.Enqueue(s3);

            goNext = false;
            return true;
        }
        public void Start(bool success) {
            //Флаг перехода к следующему файлу
            bool goNext = true;

            if(success) {
                //Проверяем и обновляем файл
                success = _CheckAndDownload(out goNext);
            }

            if(goNext) {
                //Переходим к следующему обновляемому файлу
                if(nextItem != null) nextItem.Start(success);
            }
        }
        /// <summary>Обработка результатов передачи</summary>
        /// <param name="success">True - передача завершена идеально</param>
        /// <param name="fName">Имя загруженного файла</param>
        void S3Callback(bool success, string fName) {
            //Проверяем результаты загрузки
            if(!success) {
                //Загрузка не удалась, обновиться не получится
                logger.Log.DebugFormat("TaskDownloadItem: не удалось загрузить обновление в файл {0}", fName);
                if(nextItem != null) nextItem.Start(false);
                return;
            }

            //Всё загружено успешно
            logger.Log.InfoFormat("TaskDownloadItem: обновление загружено в файл {0}", fName);

            try {
                //Извлекаем конечное имя файла обновления
                string dest = preNode["fname"]?.InnerText;
                if(string.IsNullOrWhiteSpace(dest)) {
                    logger.Log.Debug("TaskDownloadItem: пустой параметр fname");
                    if(nextItem != null) nextItem.Start(false);
                    return;
                }

                //Проверяем соответствие размера и контрольной суммы, если они заданы
                if(!EgaTaskUpdate._FileCheckSizeHash(fName, preNode)) {
                    logger.Log.DebugFormat("TaskDownloadItem: сбой при загрузке {0}", fName);
                    if(nextItem != null) nextItem.Start(false);
                    try { File.Delete(fName); }
                    catch { }
                    return;
                }

                //Конвертируем в полный путь
                dest = _ResolveDest(dest);
                if(dest == null) {
                    logger.Log.Debug("TaskDownloadItem: недопустимый параметр fname");
                    if(nextItem != null) nextItem.Start(false);
                    try { File.Delete(fName); }
                    catch { }
                    return;
                }
                logger.Log.InfoFormat("TaskDownloadItem: Файл назначения {0}", dest);

                //Удаляем конечный файл, чтобы не мешался при работе
                try {
                    if(File.Exists(dest)) File.Delete(dest);
                }
                catch(Exception ex) {
                    logger.Log.Error("!Update: ошибка при удалении", ex);
                }

                //Переносим загруженный файл на место
                File.Move(fName, dest);

                logger.Log.InfoFormat("TaskDownloadItem: установлен файл {0}", dest);

                if(nextItem != null) nextItem.Start(true);
            }
            catch(Exception ex) {
                logger.Log.Error("!Update: не удалось обновить!", ex);
                if(nextItem != null) nextItem.Start(false);
            }
        }
    }
}
