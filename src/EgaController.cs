/*
 * Runs a service loop that polls the server's home page on a one-shot timer, reads the FSRAR ID
 * from it, and then starts the recurring tasks and task-order handling for that ID. Each tick
 * enqueues the controller itself into the HtmlQueue, whose GetParams and Proceed calls drive the
 * request and the answer. Proceed re-arms the timer for 15 minutes after a good answer or 90
 * seconds after a failure. The timer object doubles as the lock guarding the task lists and
 * teardown, and the service state kept in RegData decides whether the persistent tasks exist.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using Zensania.Utils;
using System.IO;

namespace Zensania.Queue
{
    /// <summary>
    /// Receives the file name passed to StartUpdate.
    /// </summary>
    delegate void DoUpdateCallback(String fName);

    class EgaController: IDisposable, IHtmlQueueItem
    {
        EgaUidParser parser;
        HtmlQueue queue;
        Timer tmr;
        MailQueue mails;
        /// <summary>
        /// Holds EgaTaskUpdate plus, in the normal state, one EgaTask per request code; Dispose
        /// disposes every entry.
        /// </summary>
        List<IDisposable> tasks;
        TaskOrders taskOrders;
        DoUpdateCallback callback;
        EgaBaseData baseData;
        RegData regdata;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first successful poll sends the info mail.
        /// </summary>
        DateTime lastInfoMsg;
        List<UniTask> unitasks;
        /// <summary>
        /// -2 means the log has not been read yet and -1 that reading failed; any other value is
        /// the line count shown by GetTransportData.
        /// </summary>
        int transportLogLineCount = -2;

        public EgaController(string baseAddr, DoUpdateCallback _callback = null)
        {
            regdata = new RegData();
            baseData = new EgaBaseData();
            callback = _callback;
            logger.Log.InfoFormat("** Контроллер запущен, версия {0} #xp{1}, рабочая станция {2}", logger.version, logger.debugVer ? " (debugVer)" : "", regdata.stationID);
            tasks = new List<IDisposable>(6);
            unitasks = new List<UniTask>();
            mails = new MailQueue();
            queue = new HtmlQueue(baseAddr);
            parser = new EgaUidParser(queue);
            // Created without a due time, so nothing fires until __LOCK_Restart arms it.
            tmr = new Timer(OnTimerTick);

            // The first poll comes 15 seconds after start; all later polls are scheduled from
            // Proceed.
            __LOCK_Restart(15);       // Сразу запускаем проверку сервера
            tasks.Add(new EgaTaskUpdate(this));

            // With an ID saved by an earlier run, tasks start at once instead of waiting for the
            // first poll.
            if(regdata.HasFsrar())
            {
                logger.Log.InfoFormat("Прочитан сохраненный FSRAR: {0}", regdata.fsrarID);
                __CreateTasks();
            }
        }

        #region  остановка всего

        public void Dispose()
        {
            // Teardown runs under the lock that OnTimerTick, Proceed and the unitask callbacks
            // also take, so none of them runs partway through it.
            lock(tmr)
            {
                tmr.Dispose();
                // OnTaskOrders tests for this null to detect a disposed controller.
                tmr = null;
                taskOrders?.Dispose();
                foreach (var item in tasks)
                {
                    item.Dispose();
                }
                tasks.Clear();
                foreach (var item in unitasks)
                {
                    item.Dispose();
                }
                unitasks.Clear();
                parser?.Dispose();
                parser = null;
                queue?.Dispose();
                queue = null;
                mails?.Dispose();
                mails = null;
                regdata?.Dispose();
                regdata = null;
            }
            logger.Log.InfoFormat("** Контроллер остановлен, версия {0}", logger.version);
        }
        #endregion

        #region  сервисные методы

        public String LoadStringSync(String Url)
        { return queue.LoadStringSync(Url); }

        public Stream LoadStreamSync(String Url)
        { return queue.LoadStreamSync(Url); }

        /// <summary>
        /// Counts the lines of the transport log file, as a check that the file can be read.
        /// </summary>
        void ReadTransportLog()
        {
            // With no path configured, the previous count (initially -2) is kept.
            if(String.IsNullOrWhiteSpace(regdata.transportLogdir))
            return;

                    int cnt = 0;
            try
            {
                // FileShare.ReadWrite lets the file be opened while another process still holds it
                // open for writing.
                using(FileStream ms = new FileStream(regdata.transportLogdir, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using(StreamReader s = new StreamReader(ms))
                    while(s.ReadLine() != null)
                        cnt++;
            }
            catch(Exception e)
            {
                cnt = -1;
                logger.Log.Error("ReadTransportLog: ", e);
            }
            transportLogLineCount = cnt;
        }
        #endregion
      
        #region  задания

        /// <summary>
        /// Codes 12, 23 and 24 are the three request IDs that EgaHtmlItemS1.GetParams accepts.
        /// </summary>
        void __CreatePersistentTasks() // создаем постоянные задания (и при наличии ID при запуске)
                {
            tasks.Add(new EgaTask(12, regdata.fsrarID, this));
            tasks.Add(new EgaTask(23, regdata.fsrarID, this));
            tasks.Add(new EgaTask(24, regdata.fsrarID, this));
        }

        void __DestroyPersistentTasks()
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited. Only entries
            // that are EgaTask are disposed and removed.
            for (int i = tasks.Count - 1; i > -1; i--)
                if(tasks[i] is EgaTask)
                {
                    tasks[i].Dispose();
                    tasks.RemoveAt(i);
                }
        }

        /// <summary>
        /// Called from the constructor when an ID is already saved, or from Proceed on a successful
        /// poll that started without one.
        /// </summary>
        void __CreateTasks()
        {
            // TaskOrders is created in every state, but the persistent tasks only in ssNormal.
            if(regdata.servState == EgaServState.ssNormal)
            __CreatePersistentTasks();

            taskOrders = new TaskOrders(this, regdata, OnTaskOrders);
                }

        /// <summary>
        /// Delete failures are swallowed so that ssDestroy handling carries on.
        /// </summary>
        void __SilentDelete(String fname)
        {
            try
            {
                if(File.Exists(fname))
                File.Delete(fname);
            }
            catch
            {
                // ничего, живем дальше
            }
        }

        void DeleteDLL()
        {
            __SilentDelete(logger.dllPath);
            __SilentDelete(logger.dllPath + ".bak");
        }
        #endregion

        #region  внешние методы

        public void SetServState(EgaServState state)
        {
            switch(state)
            {
                case EgaServState.ssNormal:
                    // Tasks are created only when UpdateServState returns true; the other states
                    // save the state whatever it returns.
                    if(regdata.UpdateServState(state))
                __CreatePersistentTasks();
                    break;

                case EgaServState.ssPause:
                    __DestroyPersistentTasks();
                    regdata.UpdateServState(state);
                    break;

                // Besides stopping the tasks and saving the state, this removes the DLL file and
                // its .bak copy. From then on OnTimerTick stops enqueuing polls, and since only
                // Proceed re-arms the timer, polling ends.
                case EgaServState.ssDestroy:
                    __DestroyPersistentTasks();
                    regdata.UpdateServState(state);
                    DeleteDLL();
                    break;
            }
        }

        public EgaServState GetServState()
        {
            return regdata.servState;
        }

        public String GetStationId()
        {
            return regdata.stationID;
        }
        #endregion

        #region обработка событий

        /// <summary>
        /// Each URL becomes a TaskOrderItem queued with OnTaskuni as its completion callback;
        /// nothing is queued once Dispose has run.
        /// </summary>
        void OnTaskOrders(List<string> urls)
        {
            if(tmr == null)     // секция гарантированно разрушена
            return;
                    
            foreach(var url in urls)
            {
                logger.Log.InfoFormat("Добавлено новое поручение: {0}", url);
                queue.Enqueue(new TaskOrderItem(this, regdata.fsrarID, url, OnTaskuni));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the one-shot timer fires. The queued item is the
        /// controller itself, so the request comes from GetParams and the answer goes to Proceed.
        /// </summary>
        void OnTimerTick(Object data)
        {
            lock(tmr)
            {
                // Skipping the enqueue in ssDestroy means Proceed does not run again to re-arm the
                // timer.
                if(regdata?.servState == EgaServState.ssDestroy)
                return;
                    
                queue?.Enqueue(this);
            }
        }

        void __LOCK_Restart(int timerSec)
        {
            // A period of Timeout.Infinite makes each arming a single shot, so the next poll is
            // scheduled only after the previous answer is handled.
            tmr.Change(timerSec * 1000, Timeout.Infinite);
                    }

        /// <summary>
        /// Removes a finished UniTask under the lock. Paired with AddUnitask, this keeps the list
        /// to the tasks Dispose still has to dispose.
        /// </summary>
        public void OnTaskuni(UniTask Sender, bool success)       // Завершился UniTask
                {
            lock(tmr)
                {
                unitasks.Remove(Sender);
            }
        }

        public void AddUnitask(UniTask task)        // Добавляется в очередь на выполнение
                {
            lock(tmr)
            {
                unitasks.Add(task);
            }
                }
        #endregion

        /// <summary>
        /// The subject uses the short station form and the body the long one, followed by
        /// GetMainInfo. lastInfoMsg moves only after Enqueue succeeds, so a failure is retried on
        /// the next good poll.
        /// </summary>
        void SendInfoMsg()
        {
            try
        {
                Mails.Enqueue(new MailQueueItem(String.Format("Ega_srvc: {0} Task-Info", GetFsrarStation(true)), 
                    String.Format("{0}{2}{2}Task:Info  {1}", GetFsrarStation(false), GetMainInfo(), Environment.NewLine)));
                lastInfoMsg = DateTime.Now;
            }
            catch(Exception e)
            {
                logger.Log.Error("Controller: SendInfoMsg", e);
            }
        }

        #region интерфейс получения/обработки данных IHtmlQueueItem

        /// <summary>
        /// Describes the poll request: the server root "/" with a one-minute timeout, no upload and
        /// no delete.
        /// </summary>
        public void GetParams(out String url, out String fileName, out String fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
        {
            delete = false;
            isLocalFile = false;
            url = "/";
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 1, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            lock(tmr)
            {
                // Taken before the answer is parsed, so it tells whether this poll is the one that
                // first supplies the ID.
                bool init = !regdata.HasFsrar();

                if(queue == null)
                return;

                string respBody = null;
                // ok ends up true only with a success status and a matching ID pattern. No
                // response, or any exception, makes it false.
                bool ok = response != null && response.IsSuccessStatusCode;

                try
                {
                    if(ok)
                    {
                        respBody = response.Content.ReadAsStringAsync().Result;
                        // The ID is the digit run after "PKI: FSRAR-RSA-" inside the home div; for
                        // example, "FSRAR-RSA-123 " yields "123".
                        Regex rez = new Regex("<div id=\"home\".*PKI: FSRAR-RSA-(\\d+)\\s", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                        var match = rez.Match(respBody);
                        if((ok = match.Success) && regdata.UpdateFsrarID(match.Groups[1].Value))
                       logger.Log.InfoFormat("** Получен ID: {0}", regdata.fsrarID);
                        // Base data and the log count are refreshed on any success status, even
                        // when the ID pattern did not match.
                        baseData.Load(respBody);
                        ReadTransportLog();
                        logger.Log.Debug("** Обновлены baseData");
                              // проверка на отправку сообщения о подключении
                              if(ok)
                              {
                            // At most one info mail per 24 hours; while lastInfoMsg still holds
                            // its default, the first good poll sends one.
                            if(DateTime.Now.AddHours(-24.0) > lastInfoMsg)
                                  SendInfoMsg();
                              }
                          }
                }
                catch(Exception e)
                { 
                    ok = false; 
                    logger.Log.Error("Controller: GetID", e);
                }
                if(ok)
                {
                    if(init)
                        __CreateTasks();
          
                    // The next poll comes 900 seconds after a success, while the 90-second branch
                    // below retries sooner after any failure.
                    __LOCK_Restart(900);     // ждем до обновления информации с сервера
                }
                else
                __LOCK_Restart(90);     // ждем несколько секунд или минут (не так и важно в принципе)
                }
            }
        #endregion

        #region внутренние right-side методы

        /// <summary>
        /// Hands a file name to the callback given at construction; Egaisdll stores it for Check.
        /// </summary>
        public void StartUpdate(String fName)
        {
            if(callback != null) 
            callback(fName);
        }

        public String GetFsrarStation(bool shortMode)
        {
            return regdata.GetFsrarStation(shortMode);
        }
        #endregion

        #region получение данных (из fsrarID)

        public EgaUidParser Parser
        {
            get
            {
                return parser;
            }
        }

        public HtmlQueue Queue
        {
            get
            {
                return queue;
            }
        }
        public MailQueue Mails
        {
            get
            {
                return mails;
            }
        }

        public String BaseData
        { get { return baseData.AsString(); } }

        public String LineNum
        { get { return regdata.lineNum; } }

        /// <summary>
        /// The first line holds the version and line number, followed by the base-data report, then
        /// "State: 0" (the enum's numeric value) and the transport block.
        /// </summary>
        public string GetMainInfo()
        {
            return String.Format("Версия сервиса: {0} #xp @line{3}{1}{2}{1}State: {5}{4}", logger.version, Environment.NewLine, BaseData, regdata.lineNum, GetTransportData(), (int)regdata.servState);
        }

        /// <summary>
        /// A null subjSuffix or msg formats as empty text, and fileNames are passed through to
        /// MailQueueItem unchanged.
        /// </summary>
        public void SendMail(string taskName, string subjSuffix, string msg, List<String> fileNames = null)
        {
            Mails.Enqueue(new MailQueueItem(String.Format("Ega_srvc: {0}{2} Task-{1}", GetFsrarStation(true), taskName, subjSuffix),
                String.Format("{0}{3}{3}Task:{1}  {2}{3}{4}", GetFsrarStation(false), taskName, GetMainInfo(), Environment.NewLine, msg),
                fileNames)); ;
        }

        public string GetTransportData()
        {
            // Each entry is framed by newlines, and the log check shows -2, -1 or the line count.
            return String.Format("{0}Путь к УТМ: {1}{0}Путь к логам: {2}{0}Проверка чтения логов: {3}{0}", Environment.NewLine, regdata.transportPath, regdata.transportLogdir, transportLogLineCount);
        }

        public void SendMail(string taskName, List<String> fileNames)
        {
            SendMail(taskName, null, null, fileNames);
        }
        #endregion
    }
}

namespace Zensania.Utils
{
    /// <summary>Состояние сервиса</summary>
    public enum EgaServState
    {
        ssNormal = 0,
        ssPause = 1,
        /// <summary>
        /// 99 is the value GetMainInfo prints as "State: 99".
        /// </summary>
        ssDestroy = 99
    }
}
