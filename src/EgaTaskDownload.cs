using System;
using System.Xml;

namespace Zensania.Queue {
    delegate void EgaTaskDownloadCallback(bool success, XmlNode updateNode, string fName);

    /// <summary>Загрузка пакета обновлений</summary>
    class EgaTaskDownload : IDisposable, IEgaDownloadItem {
        /// <summary>Контроллер</summary>
        EgaController ctrl;
        /// <summary>Описание обновлений</summary>
        XmlNode updateNode;
        /// <summary>Обработчик загрузки последнего файла</summary>
        EgaTaskDownloadCallback callback;

        /// <summary>Пункт загрузки файла</summary>
        EgaHtmlItemS3 s3;

        /// <summary>Конструктор</summary>
        /// <param name="_ctrl"></param>
        public EgaTaskDownload(EgaController _ctrl, XmlNode _updateNode, EgaTaskDownloadCallback _callback) {
            ctrl = _ctrl;
            updateNode = _updateNode;
            callback = _callback;
        }
        public void Dispose() {
            callback = null;
            ctrl = null;
            updateNode = null;
            if(s3 != null) s3.Dispose();
            s3 = null;
        }
        public void Start(bool success) {
            //Адрес загрузки
            string url = null;

            if(success) {
                //Загружаем адрес из xml
                url = updateNode["url"]?.InnerText;
                //Проверяем загруженные параметры
                if(!(success = !string.IsNullOrWhiteSpace(url))) logger.Log.Debug("TaskDownload: пустой параметр url");
            }

            if(success) {
                //Начинаем загрузку основного обновления
                logger.Log.InfoFormat("TaskDownload: скачиваем обновление: {0}", url);
                //Создаем пункт загрузки файла
                s3 = new EgaHtmlItemS3("update-", url, S3Callback, "bin", true);
                //Вносим пункт в очередь
                ctrl.Queue.Enqueue(s3);
            }
            else {
                //Сбой до создания файла, обновление не удалось
                if(callback != null) callback(false, updateNode, null);
            }
        }
        /// <summary>Обработка результатов передачи</summary>
        /// <param name="success">True - передача завершена идеально</param>
        /// <param name="fName">Имя загруженного файла</param>
        void S3Callback(bool success, string fName) {
            //Проверяем результаты загрузки
            if(!success) {
                //Загрузка не удалась
                logger.Log.DebugFormat("TaskDownload: не удалось загрузить обновление в файл {0}", fName);
            }
            else {
                //Всё загружено успешно
                logger.Log.InfoFormat("TaskDownload: обновление загружено в файл {0}", fName);
            }

            //Вызываем обработчик готовности файла
            if(callback != null) callback(success, updateNode, fName);
        }
    }
}
