/*
 * Runs slow network work on background threads: HtmlQueue performs queued HTTP requests one at a
 * time through a single HttpClient and passes each response to its item, and MailQueue sends
 * queued SMTP messages the same way. Both queues use one pattern: producers lock the queue, add an
 * item and pulse, and the worker waits with a 15-second timeout, so an aborting flag both stops
 * new items and ends the thread. UniTask is a timer-driven state machine. It posts a request
 * through the controller's Queue, optionally registers the returned ID with the controller's
 * Parser and waits for replies, optionally downloads each reply, and then mails its log and files
 * and reports through its callback. Every timer tick and callback locks on the task's timer and
 * checks the state, so a late callback after a restart or disposal is ignored or restarts the
 * task.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Net.Http;
using System.Xml;
using System.IO;
using System.Threading;

namespace Zensania.Queue
{
  #region выдача урл'ов на просмотр

  /// <summary>
  /// An item supplies its request in GetParams and gets the outcome in Proceed. The response may be
  /// null when the request failed or was rejected, and it is disposed as soon as Proceed returns,
  /// so the item must read it inside Proceed.
  /// </summary>
  public interface IHtmlQueueItem
  {
    /// <summary>
    /// DoItem sends a DELETE when delete is set, url is non-blank and fileName and fileData are
    /// both null. It sends a GET when fileData is empty or fileName is blank. Otherwise it posts
    /// multipart form data, where fileData is a file path if isLocalFile is true and literal text
    /// otherwise.
    /// </summary>
    void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile);
    void Proceed(HttpResponseMessage response);
  }

  /// <summary>
  /// A single worker thread handles items in FIFO order, and relative urls resolve against the base
  /// address given to the constructor.
  /// </summary>
  public class HtmlQueue : IDisposable
  {
    private Thread thread;
    private Queue<IHtmlQueueItem> queue;
    private HttpClient client;
    /// <summary>
    /// Volatile because DoItem reads it outside the lock, in its finally block.
    /// </summary>
    private volatile bool aborting;

    /// <summary>
    /// Monitor.Wait returns after this many milliseconds even without a pulse, so the worker
    /// rechecks the queue and the flag at least that often.
    /// </summary>
    private const int cThreadStepWait = 15000; // таймаут ожидания

    /// <summary>
    /// The worker starts at once. baseAddr must be an absolute URI, or the Uri constructor throws
    /// before any thread exists.
    /// </summary>
    public HtmlQueue(string baseAddr)
    {
      queue = new Queue<IHtmlQueueItem>();
      client = new HttpClient();
      client.BaseAddress = new Uri(baseAddr);

      thread = new Thread(DoThread);
      thread.Priority = ThreadPriority.BelowNormal;
      thread.Start();
    }

    /// <summary>
    /// Clearing under the lock keeps the worker from picking up more items. Disposing the client
    /// makes any request in flight fail, and DoItem catches that. The join then waits up to 30
    /// seconds for the worker to leave its loop.
    /// </summary>
    public void Dispose()
    {
      lock (queue)
      {
        queue.Clear();
        Abort();
        client.Dispose();
      }
      if (!thread.Join(30 * 1000))
        thread.Abort();
    }

    /// <summary>
    /// The flag is never reset, so after Abort the queue drops every new item. Pulse wakes the
    /// waiting worker, and CancelPendingRequests ends the request in flight, whose Proceed is then
    /// skipped because aborting is already set.
    /// </summary>
    public void Abort()
    {
      lock (queue)
      {
        aborting = true;
        Monitor.Pulse(queue);
      }
      client.CancelPendingRequests();
    }

    /// <summary>
    /// Null items and items added after Abort are dropped without notice. The pulse wakes the
    /// worker if it is blocked on an empty queue.
    /// </summary>
    public void Enqueue(IHtmlQueueItem item)
    { if (item == null) return;
      lock (queue)
      {
        if (aborting)
          return;
        queue.Enqueue(item);
        Monitor.Pulse(queue);
      }
    }

    /// <summary>
    /// Bypasses the queue. It blocks the calling thread and may overlap a worker request on the
    /// same client. It returns null after logging any failure, including a non-success status,
    /// since GetStringAsync throws on those.
    /// </summary>
    public string LoadStringSync(string Url)
    {
      try { return client.GetStringAsync(Url).Result; }
      catch (Exception ex) { logger.Log.Error("HtmlQueue: LoadStringSync", ex); return null; }
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it, as the UniTask constructor does.
    /// Null means the load failed and was logged.
    /// </summary>
    public Stream LoadStreamSync(string Url)
    {
      try { return client.GetStreamAsync(Url).Result; }
      catch (Exception ex) { logger.Log.Error("HtmlQueue: LoadStreamSync", ex); return null; }
    }

    #region приватное

    /// <summary>
    /// Only the dequeue happens under the lock. DoItem runs outside it, so producers are not
    /// blocked during a slow HTTP call. Once aborting is seen, item stays null and the thread
    /// aborts itself to leave the loop.
    /// </summary>
    private void DoThread()
    {
      while (true)
      { IHtmlQueueItem item = null;
        lock (queue)
        {
          while ((queue.Count == 0) && (!aborting))
            Monitor.Wait(queue, cThreadStepWait);
          
          // Items still queued when the flag is set are never dequeued.
          if (!aborting)
            item = queue.Dequeue();
        }
        if (item == null)
          thread.Abort();
        else
          DoItem(item);
      }
    }

    private void DoItem(IHtmlQueueItem item)
    {
      string url, fileName, fileData;
      TimeSpan timeout;
      bool delete, isLocalFile;
      item.GetParams(out url, out fileName, out fileData, out timeout, out delete, out isLocalFile);

      // Stays null for a rejected delete or for any exception, and the item then receives null in
      // Proceed.
      HttpResponseMessage resp = null;
      try
      { if (delete)
        { if (!string.IsNullOrWhiteSpace(url) && (fileName == null) && (fileData == null))
            resp = client.DeleteAsync(url).Result;
          else
          { logger.Log.ErrorFormat("que_html: delete, url={0}, fileName={1}, fileData={2}", url, fileName, fileData);
            resp = null;
          }
        }
        else if (string.IsNullOrEmpty(fileData) || string.IsNullOrWhiteSpace(fileName))
          resp = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result;
        else 
        {
          // Here fileData is a path, and the file must exist or the FileStream constructor throws
          // and the item gets a null response.
          if (isLocalFile)
          { using (FileStream fs = new FileStream(fileData, FileMode.Open, FileAccess.Read))
            { using (StreamContent sc = new StreamContent(fs))
              { using (MultipartFormDataContent mfdc = new MultipartFormDataContent())
                {
                  // The form field is always named "xml_file", with fileName sent as the uploaded
                  // file name.
                  mfdc.Add(sc, "xml_file", fileName);
                  resp = client.PostAsync(url, mfdc).Result;
                }
              }
            }
          }
          else
          { using (MultipartFormDataContent mfdc = new MultipartFormDataContent())
            { using (ByteArrayContent bac = new ByteArrayContent(Encoding.UTF8.GetBytes(fileData)))
              {
                // Same field as the file branch, but the text in fileData is sent as UTF-8 bytes.
                mfdc.Add(bac, "xml_file", fileName);
                resp = client.PostAsync(url, mfdc).Result;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Missing files, network errors and cancellation all become a null response rather than
        // escaping the worker thread.
        resp = null;
        logger.Log.Error("Queue: post/get", ex);
      }
      finally
      { if (!aborting)
        { using (resp)
          { item.Proceed(resp); }
        }
      }
    }

    #endregion
  }

  #endregion

  #region отсылка сообщений по почте

  /// <summary>
  /// Holds a subject, a body and optional attachment paths. The list constructor stores the
  /// caller's list itself, so later changes to that list show up here.
  /// </summary>
  class MailQueueItem
  {
    private string subj;
    private string msg;

    private List<string> files;

    public MailQueueItem(string _subj, string _msg)
    { subj = _subj; msg = _msg;
    }

    public MailQueueItem(string _subj, string _msg, List<string> _files)
    { subj = _subj; msg = _msg; files = _files;
    }

    /// <summary>
    /// A blank file name leaves files null, so HasFiles is false.
    /// </summary>
    public MailQueueItem(string _subj, string _msg, string _fname)
    { subj = _subj; msg = _msg;
      if (!string.IsNullOrWhiteSpace(_fname))
      { files = new List<string>(1);
        files.Add(_fname);
      }
    }

    public string Subj { get { return subj; } }
    public string Msg { get { return msg; } }
    public List<string> Files { get { return files; } }
    public bool HasFiles { get { return (files == null) ? false : (files.Count > 0); } }
  }

  /// <summary>
  /// The SMTP host and sender credentials come from logger.cryc entries, and the client uses port
  /// 25 with SSL enabled. Threading follows HtmlQueue: one worker, a 15-second wait and an aborting
  /// flag that is never reset.
  /// </summary>
  class MailQueue : IDisposable
  {
    private Thread thread;
    private Queue<MailQueueItem> queue;
    private SmtpClient client;
    private volatile bool aborting;

    private const int cThreadStepWait = 15000; // таймаут ожидания

    public MailQueue()
    {
      queue = new Queue<MailQueueItem>();
      client = new SmtpClient(logger.cryc["msrv"], 25);
      client.EnableSsl = true;
      client.Credentials = new NetworkCredential(logger.cryc["mfrom"], logger.cryc["pfrom"]);
      client.DeliveryMethod = SmtpDeliveryMethod.Network;

      thread = new Thread(DoThread);
      thread.Priority = ThreadPriority.BelowNormal;
      thread.Start();
    }

    /// <summary>
    /// Pending mails are dropped before Abort. The join waits up to 30 seconds for the worker to
    /// exit.
    /// </summary>
    public void Dispose()
    {
      lock (queue)
      {
        queue.Clear();
        Abort();
      }
      if (!thread.Join(30 * 1000))
        thread.Abort();
    }

    /// <summary>
    /// The client is disposed under the same lock that DoItem holds around Send, and DoItem
    /// rechecks aborting inside that lock. A Send therefore never runs on a disposed client, and
    /// disposal never cuts into a Send.
    /// </summary>
    public void Abort()
    {
      lock (queue)
      {
        aborting = true;
        client.Dispose();
        Monitor.Pulse(queue);
      }
      client.Dispose();
    }

    /// <summary>
    /// Null items and items added after Abort are ignored, and the pulse wakes an idle worker.
    /// </summary>
    public void Enqueue(MailQueueItem item)
    { if (item == null) return;
      lock (queue)
      {
        if (aborting)
          return;
        queue.Enqueue(item);
        Monitor.Pulse(queue);
      }
    }

    /// <summary>
    /// Mirrors HtmlQueue.DoThread: only the dequeue is under the lock, and a null item after abort
    /// makes the thread abort itself.
    /// </summary>
    private void DoThread()
    {
      while (true)
      {
        MailQueueItem item = null;
        lock (queue)
        {
          while ((queue.Count == 0) && (!aborting))
            Monitor.Wait(queue, cThreadStepWait);
          if (!aborting)
            item = queue.Dequeue();
        }
        if (item == null)
          thread.Abort();
        else
          DoItem(item);
      }
    }

    /// <summary>
    /// Sends from the cryc "mfrom" address to the conf "mailto" address and attaches each file as
    /// application/octet-stream. The files are deleted only after the using block has disposed the
    /// message, which releases the attachment streams. A failed send is logged and keeps the files,
    /// and an abort returns before either logging or deletion.
    /// </summary>
    private void DoItem(MailQueueItem item)
    { try
      { using (MailMessage mailMsg = new MailMessage(logger.cryc["mfrom"], logger.conf["mailto"]))
        { mailMsg.Subject = item.Subj;
          mailMsg.Body = item.Msg;

          if (item.HasFiles)
          { foreach (string str in item.Files)
            { Attachment att = new Attachment(str, "application/octet-stream");
              mailMsg.Attachments.Add(att);
            }
            // This lock is shared with Abort; see the note there.
            lock (queue)
            { if (aborting) return;
              client.Send(mailMsg);
            }
          }
          else
          { lock (queue)
            { if (aborting) return;
              client.Send(mailMsg);
            }
          }
        }
        // Each file is deleted separately, so one failure is logged and the rest are still
        // removed.
        if (item.HasFiles)
        {
          logger.Log.InfoFormat("Сообщение (в т.ч. файлов: {0}) успешно отправлено.", item.Files.Count);
          foreach (string str in item.Files)
          { try { File.Delete(str); }
            catch (Exception ex2) { logger.Log.Error("Ошибка при удалении файла:", ex2); }
          }
        }
        else
          logger.Log.Info("Сообщение успешно отправлено.");
      }
      catch (Exception ex) { logger.Log.Error("Send mail:", ex); }
    }
  }

  #endregion

  #region выполнение сложных запросов

  /// <summary>
  /// usBeforeS1 waits for the timer, usS1Waiting has a request in HtmlQueue, usS2Waiting has an ID
  /// registered with the Parser, usS3Waiting has downloads pending, and usDisposing is final,
  /// making every callback return at once.
  /// </summary>
  enum UniTaskState { usBeforeS1, usS1Waiting, usS2Waiting, usS3Waiting, usDisposing }

  /// <summary>
  /// Number of steps of a task: 0 sends once, 1 posts, 2 also waits for replies, 3 also downloads them.
  /// </summary>
  enum UniTaskMode { umS0, umS1, umS2, umS3 }

  delegate void UniTaskCallback(UniTask sender, bool success);
  /// <summary>
  /// fName is the local file the reply was downloaded to, and on failure S3Callback deletes it.
  /// </summary>
  delegate void UniTaskCallbackS3(UniTaskItemS3 sender, bool success, string url, string fName);

  /// <summary>
  /// Takes one task from XML. It either applies a &lt;state&gt; change at once, or runs the request
  /// steps with bounded retries, and it always ends by mailing its log through the controller.
  /// </summary>
  class UniTask : IDisposable
  {
    /// <summary>
    /// True for every mode except umS0. It decides whether S1 reads an ID from the reply and
    /// whether a failed reply is scanned for a retry delay.
    /// </summary>
    private bool needParse { get { return mode > 0; } }
    
    UniTaskState state = UniTaskState.usBeforeS1;

    /// <summary>
    /// Schedules each start of step 1 and also serves as the lock object for every state change and
    /// callback.
    /// </summary>
    private Timer tmr;
    private EgaController ctrl;
    private string fsrarID;
    private UniTaskCallback callback;

    private string taskName;
    private string request;
    private string fileName;
    private string fileLocal;
    private UniTaskMode mode;
    private XmlNode modeNd;
    /// <summary>
    /// Remaining attempts. The restart methods decrement them before each start and halt once they
    /// go negative.
    /// </summary>
    private int step1_maxcount, step2_maxcount;

    private string tasklog_fname;
    private StreamWriter tasklog;
    /// <summary>
    /// Starts with the task log and collects each downloaded reply, and the whole list is handed to
    /// SendMail at the end.
    /// </summary>
    private List<string> filesToMail;

    private UniTaskItemS1 s1;
    private List<UniTaskItemS3> s3;
    
    /// <summary>
    /// Used both as the first start delay in seconds and as the default step1 attempt count.
    /// </summary>
    private const int cUnitaskStart = 25;
    /// <summary>
    /// __LOCK_RestartS1 uses this delay in seconds for any requested delay that is zero, negative
    /// or above cUnitaskRestartMax.
    /// </summary>
    private const int cUnitaskRestartDef = 500;
    private const int cUnitaskRestartMax = 600;
    
    private const int cUnitaskRestartTicket = 2580;

    public UniTask(EgaController _ctrl, string fsrar_ID, XmlNode taskNode, UniTaskCallback _callback)
    {
      tmr = new Timer(OnTimerTick);
      state = UniTaskState.usBeforeS1;
      ctrl = _ctrl;
      callback = _callback;
      fsrarID = fsrar_ID;

      string fileURL = null;
      try
      { taskName = (taskNode != null) ? (taskNode.Attributes["id"]?.Value) : null;

        // Example name: temp path + fsrarID + "-unitask-" + taskName + "-LOG-" + a GUID. The GUID
        // keeps repeated runs of the same task from sharing a log.
        tasklog_fname = string.Format("{0}{2}-unitask-{1}-LOG-{3}.log", Path.GetTempPath(), taskName, fsrarID, Guid.NewGuid());
        tasklog = new StreamWriter(tasklog_fname);

        filesToMail = new List<string>(3);
        filesToMail.Add(tasklog_fname);
      }
      catch (Exception ex)
      { logger.Log.Error("Unitask: create init", ex);
        __HaltAndMail(string.Format("Ошибка при инициализации задачи --- {0}", ex.ToString()));
      }

      XmlNode xnState = (taskNode != null) ? taskNode["state"] : null;
      if (xnState != null)
      { try
        { int st;
          // The value must parse as an integer and be a defined EgaServState, or the task halts
          // with a mailed error.
          if (!int.TryParse(xnState?.InnerText, out st)) { __HaltAndLog("Некорректное значение <state>"); return; }
          if (!Enum.IsDefined(typeof(Zensania.Utils.EgaServState), st)) { __HaltAndLog("Заданное значение <state> не существует"); return; }

          // State 99 is accepted only when the wid attribute equals the controller's station ID.
          if (st == 99)
          { string wid = xnState?.Attributes["wid"]?.Value ?? "";
            if (string.IsNullOrWhiteSpace(wid) || !wid.Equals(ctrl.GetStationId())) { __HaltAndLog($"Неудачная попытка установить <state>=99: wid=\"{wid}\", stationID=\"{ctrl.GetStationId()}\""); return; }
          }
          // Logs the old and new state numbers and mails with success, and the return keeps any
          // request in the task from running.
          int oldst = (int)ctrl.GetServState();
          ctrl.SetServState((Zensania.Utils.EgaServState)st);
          string newmsg = string.Format("Выполнена задача <state>. Прежнее состояние - {0}, новое состояние - {1}.", oldst, (int)ctrl.GetServState());
          InfUnilog(newmsg);
          __HaltAndMail(newmsg, true);
          return;
        }
        catch (Exception ex) { logger.Log.Error("Unitask: create -- state", ex); __HaltAndMail(string.Format("Ошибка при создании задачи <state> --- {0}", ex.ToString())); }
      }
      try
      {
        request = (taskNode != null) ? taskNode["request"]?.InnerText : null;
        if (string.IsNullOrWhiteSpace(request)) { __HaltAndLog($"Пустой request"); return; }

        XmlElement file = (taskNode != null) ? taskNode["file"] : null;
        fileURL = file?.InnerText;
        fileName = file?.Attributes["name"]?.Value;

        modeNd = (taskNode != null) ? taskNode["mode"] : null;
        int st;
        if (int.TryParse(modeNd?.Attributes["step"]?.Value, out st)) mode = (UniTaskMode)st; else { __HaltAndLog($"Некорректный параметр mode/@step"); return; }

        // The file is fetched only when both its URL and its name are given. fileLocal stays set
        // even if loading fails, so Dispose still deletes the temp file.
        if (!string.IsNullOrWhiteSpace(fileURL) && !string.IsNullOrWhiteSpace(fileName))
        { fileLocal = Path.GetTempFileName();
          try
          { using (Stream from = ctrl.LoadStreamSync(fileURL))
            { using (Stream to = new FileStream(fileLocal, FileMode.OpenOrCreate, FileAccess.Write))
              { if (!__FileLoad(from, to)) { __HaltAndLog($"Не удалось загрузить файл \"{fileURL}\" в \"{fileLocal}\""); }
              }
            }
          }
          catch (Exception ex) { logger.Log.Error("Unitask: load file", ex); __HaltAndLog($"Ошибка при загрузке файла \"{fileURL}\" в \"{fileLocal}\" --- {ex.ToString()}"); }
        }

        // Example: mode 2 without maxcount attributes gives step1_maxcount 25 and step2_maxcount
        // 5, while mode 0 gives one attempt and no step-2 retries.
        if (mode > 0) { if (!int.TryParse(modeNd?["step1"]?.Attributes["maxcount"]?.Value, out step1_maxcount)) step1_maxcount = cUnitaskStart; } else step1_maxcount = 1;
        if ((int)mode > 1) { if (!int.TryParse(modeNd?["step2"]?.Attributes["maxcount"]?.Value, out step2_maxcount)) step2_maxcount = 5; } else step2_maxcount = 0;
        // The restart decrements first, so 25 allows starts with 24 to 0 left, which is 25 runs.
        // The 25-second delay lies inside the accepted range.
        __LOCK_RestartS1(cUnitaskStart);
      }
      catch (Exception ex) { logger.Log.Error("Unitask: create", ex); __HaltAndMail(string.Format("Ошибка при создании задачи --- {0}", ex.ToString())); }
    }
    
    /// <summary>
    /// Marks the message as a creation error, writes it to both logs and ends the task with a
    /// failure mail.
    /// </summary>
    private void __HaltAndLog(string msg)
    { string tmpstr = $"Ошибка при создании задачи: {msg}";
      InfUnilog(tmpstr);
      __HaltAndMail(tmpstr);
    }

    /// <summary>
    /// With needParse, the stream is copied line by line, each "{id}" becomes fsrarID, and every
    /// line ends with Environment.NewLine. Example: "&lt;a&gt;{id}&lt;/a&gt;" with fsrarID "123"
    /// becomes "&lt;a&gt;123&lt;/a&gt;" plus a newline. Otherwise the bytes are copied unchanged.
    /// The only caller uses the default, and the parameter hides the needParse property.
    /// </summary>
    private bool __FileLoad(Stream from, Stream to, bool needParse = true)
    {
      if ((from == null) || (to == null)) return false;
      bool retval = true;
      StringBuilder sb = new StringBuilder();

      try
      {
        if (needParse)
        { using (StreamReader sr = new StreamReader(from))
          { using (StreamWriter sw = new StreamWriter(to))
            { while (!sr.EndOfStream)
              { sb.Length = 0;
                try
                { sb.AppendFormat("{0}{1}", sr.ReadLine(), Environment.NewLine);
                  sb.Replace("{id}", this.fsrarID);
                  sw.Write(sb.ToString());
                }
                catch (Exception ex)
                { this.InfUnilog("Ошибка при чтении файла конфигурации.");
                  logger.Log.Error("Task-Uni: __fileLoad (while)", ex);
                  retval = false;
                  // A read error stops the copy. The partial output stays in place and false is
                  // returned.
                  break;
                }
              }
              sw.Close();
            }
          }
        }
        else
          from.CopyTo(to);
      }
      catch (Exception ex)
      { this.InfUnilog("Ошибка при чтении файла конфигурации.");
        logger.Log.Error("Task-Uni: __fileLoad", ex);
        retval = false;
      }
      return retval;
    }

    /// <summary>
    /// Runs inside __DoSendMail while the tmr lock is already held, which is allowed because
    /// Monitor is reentrant. Setting usDisposing makes any callback still in flight return at once.
    /// </summary>
    public void Dispose()
    {
      lock (tmr)
      {
        tmr?.Dispose();
        __LOCK_AllClose();
        state = UniTaskState.usDisposing;
        if (!string.IsNullOrWhiteSpace(fileLocal))
        { try { File.Delete(fileLocal); }
          catch (Exception ex) { logger.Log.Error($"Unitask-{this.taskName} Dispose: no file to delete", ex); }
          fileLocal = null;
        }
        
        ctrl = null;
        
        tasklog?.Dispose(); tasklog = null;
        filesToMail = null;
      }
    }

    /// <summary>
    /// After the task log is closed, the write throws, and only that error reaches the application
    /// log.
    /// </summary>
    private void InfUnilog(string msg)
    { try
      { logger.Log.Info($"Unitask-{taskName}: {msg}");
        tasklog.WriteLine(msg);
      }
      catch (Exception ex) { logger.Log.Error($"Unitask-{taskName} InfUnilog", ex); }
    }

    /// <summary>
    /// Only usBeforeS1 acts, so a tick that fires after the task moved on does nothing. Each start
    /// builds a fresh S1 item, and a restart has already disposed the old one.
    /// </summary>
    private void OnTimerTick(object data)
    { lock (tmr)
      { if (state != UniTaskState.usBeforeS1) return;
        s1 = new UniTaskItemS1(request, fileName, fileLocal, new UniTaskItemS1.UniTaskS1Callback(this.S1Callback), this.needParse);
        ctrl.Queue.Enqueue(s1);
        state = UniTaskState.usS1Waiting;
      }
    }
    
    /// <summary>
    /// Callers hold the tmr lock. This releases whatever items the current state owns.
    /// </summary>
    private void __LOCK_AllClose()
    {
      switch (state)
      { case UniTaskState.usS1Waiting: __LOCK_S1Close(); break;
        case UniTaskState.usS2Waiting: __LOCK_S2Close(); break;
        case UniTaskState.usS3Waiting: __LOCK_S3Close(); break;
      }
    }

    private void __LOCK_S1Close()
    {
      s1?.Dispose(); s1 = null;
    }

    private void __LOCK_S2Close()
    {
    }

    /// <summary>
    /// Disposes every pending download so that no late reply reaches this task.
    /// </summary>
    private void __LOCK_S3Close()
    {
      if (s3 != null)
      { foreach (var tmps in s3)
        { tmps.Dispose(); }
        s3.Clear();
        s3 = null;
      }
    }

    /// <summary>
    /// Example delays: 0 becomes 500 seconds, 30 stays 30 seconds, and 700 becomes 500 seconds. The
    /// timer fires once.
    /// </summary>
    private void __LOCK_RestartS1(int timerSec)
    { if (--step1_maxcount < 0)
      { InfUnilog("Задача завершена не успешно.");
        __HaltAndMail("Задача завершена не успешно.");
        return;
      }
      InfUnilog($"Запуск задачи; осталось попыток перезапуска: {step1_maxcount}");
      __LOCK_AllClose();
      state = UniTaskState.usBeforeS1;
      timerSec = ((timerSec > cUnitaskRestartMax) || (timerSec <= 0)) ? cUnitaskRestartDef : timerSec;
      tmr.Change(timerSec * 1000, Timeout.Infinite);
    }

    /// <summary>
    /// Uses its own counter and leaves step1_maxcount unchanged. It waits a fixed 2580 seconds and
    /// then posts the whole request again from step 1.
    /// </summary>
    private void __LOCK_RestartS2()
    { if (--step2_maxcount < 0)
      { InfUnilog("Достигнуто максимальное количество попыток обойти единичный тикет.");
        __HaltAndMail("Задача завершена не успешно: Достигнуто максимальное количество попыток обойти единичный тикет.");
        return;
      }
      InfUnilog($"Перезапуск задачи; осталось попыток обхода единичного тикета: {step2_maxcount}");
      __LOCK_AllClose();
      state = UniTaskState.usBeforeS1;
      tmr.Change(2580 * 1000, Timeout.Infinite);
    }
    
    /// <summary>
    /// Returns def when s is null, empty or not an integer.
    /// </summary>
    private int __Str2int(string s, int def)
    { int retval;
      if (!int.TryParse(s, out retval)) retval = def;
      return retval;
    }
    
    /// <summary>
    /// True for null, empty, non-numeric or zero text. The step0 and step2 element texts act as
    /// switches for extra logging this way.
    /// </summary>
    private bool __IsNullOrZero(string s)
    { if (string.IsNullOrEmpty(s)) return true;
      int qnt;
      return (!int.TryParse(s, out qnt)) || (qnt == 0);
    }

    /// <summary>
    /// On failure, UID holds the response body, because Proceed passes content when there is no ID.
    /// Without needParse, every failure retries after the default delay.
    /// </summary>
    private void S1Callback(bool success, string UID, string content)
    { lock (tmr)
      { if (state == UniTaskState.usDisposing) return;
        if (state != UniTaskState.usS1Waiting)
        { logger.Log.ErrorFormat("Unitask-{0}: S1Callback state={1}", taskName, state);
          __LOCK_RestartS1(0);
          return;
        }
        if (!success)
        { if (needParse)
          {
            int sec = 0;
            if (!string.IsNullOrWhiteSpace(UID))
            {
              // Retry delay: N+5 seconds clamped to 15..300. N=7 gives 15, N=100 gives 105, and
              // N=400 gives 300. With no match, sec stays 0 and the restart uses the 500-second
              // default.
              Regex regex = new Regex(@"Повторите отправку документа через (\d+) сек", RegexOptions.IgnoreCase | RegexOptions.Singleline);
              var mtch = regex.Match(UID);
              if ((success = mtch.Success) && int.TryParse(mtch.Groups[1].Value, out sec))
              { sec += 5;
                if (sec < 15) sec = 15;
                if (sec > 300) sec = 300;
                logger.Log.DebugFormat("Unitask-{0}: повтор запрос через (сек): {1}", taskName, sec);
              }
              // Успех: интересует только ошибка, для того, чтобы не пытаться решить задачу задолго до назначенного срока; поэтому success=true
            }
            if (!__IsNullOrZero(modeNd?["step0"]?.InnerText)) InfUnilog($"Step0 вернул следующий ответ:{Environment.NewLine}====={Environment.NewLine}{content}{Environment.NewLine}====={Environment.NewLine}");
            InfUnilog($"Step1: не успешный запрос, перезапуск.");
            __LOCK_RestartS1(sec);
            return;
          }
          if (!__IsNullOrZero(modeNd?["step0"]?.InnerText)) InfUnilog($"Step0 вернул следующий ответ:{Environment.NewLine}====={Environment.NewLine}{content}{Environment.NewLine}====={Environment.NewLine}");
          InfUnilog($"Step1: не успешный запрос, перезапуск.");
          __LOCK_RestartS1(0);
          return;
        }
        // The S1 item is done, so it is disposed before the task moves on or finishes.
        __LOCK_S1Close();
        if (!__IsNullOrZero(modeNd?["step0"]?.InnerText)) InfUnilog($"Step0 вернул следующий ответ:{Environment.NewLine}====={Environment.NewLine}{content}{Environment.NewLine}====={Environment.NewLine}");
        InfUnilog($"Step1: успешный запрос, ID={UID}.");

        if ((int)mode > 1)
        {
          state = UniTaskState.usS2Waiting;

          // Defaults: replycount 1, minreplycount equal to replycount, timecancel 1800, and
          // timewait equal to timecancel. Example: only replycount="3" gives 3, 3, 1800 and 1800.
          int replycnt = __Str2int(modeNd?["step2"]?.Attributes["replycount"]?.Value, 1);
          int minreplycnt = __Str2int(modeNd?["step2"]?.Attributes["minreplycount"]?.Value, replycnt);
          int cancelsec = __Str2int(modeNd?["step2"]?.Attributes["timecancel"]?.Value, 1800);
          int waitsec = __Str2int(modeNd?["step2"]?.Attributes["timewait"]?.Value, cancelsec);
          logger.Log.InfoFormat("Unitask-{0}: replycnt={1} minreplycnt={2} cancelsec={3} waitsec={4}", taskName, replycnt, minreplycnt, cancelsec, waitsec);
          // The Parser answers through UidCallback. Note that cancelsec comes before minreplycnt
          // in this call.
          ctrl.Parser.AddItem(UID, new EgaUidParserCallback(this.UidCallback), replycnt, cancelsec, minreplycnt, waitsec);
          return;
        }
        // Modes 0 and 1 end here, mailing the ID as a success.
        __HaltAndMail($"Результат: ID={UID}", true);
      }
    }

    /// <summary>
    /// A successful reply that is a ticket, under a step2 noticket attribute, triggers a full
    /// repost through __LOCK_RestartS2. Otherwise the urls are either downloaded in step 3 or
    /// mailed as the result.
    /// </summary>
    private void UidCallback(bool notTicket, List<string> urls, bool success)
    { lock (tmr)
      { if (state == UniTaskState.usDisposing) return;
        if (state != UniTaskState.usS2Waiting)
        { logger.Log.ErrorFormat("Unitask-{0}: UidCallback state={1}", taskName, state);
          __LOCK_RestartS1(0);
          return;
        }
        if (success && !notTicket)
        { if (!string.IsNullOrWhiteSpace(modeNd?["step2"]?.Attributes["noticket"]?.Value))
          { __LOCK_RestartS2();
            return;
          }
        }
        __LOCK_S2Close();
        InfUnilog($"Step2: запрос обработан, результат: {(success ? "успех" : "неуспех")}, получено ответов: {urls.Count}.");
        string s2content;
        // The step2 element text acts as a switch for listing the received urls in the task log.
        if (!__IsNullOrZero(modeNd?["step2"]?.InnerText))
        { StringBuilder sb = new StringBuilder();
          sb.AppendLine("Полученные значения:");
          foreach (var str in urls) sb.AppendLine(str);
          s2content = sb.ToString();
          InfUnilog($"Step2 -- {s2content}");
        }
        else s2content = null;

        // Each url becomes its own download in HtmlQueue. The task stays in usS3Waiting until
        // S3Callback has removed them all.
        if ((int)mode > 2)
        {
          s3 = new List<UniTaskItemS3>(urls.Count);
          bool sendAsFile = false;
          state = UniTaskState.usS3Waiting;
          foreach (string url in urls)
          { InfUnilog($"Step2: добавлена задача на загрузку: {url}.");
            // Downloaded files are named with a prefix built from fsrarID and taskName, use the
            // xml extension and allow zip.
            UniTaskItemS3 item = new UniTaskItemS3($"{fsrarID}-unitask-{taskName}-", url, new UniTaskCallbackS3(this.S3Callback), sendAsFile, "xml", false);
            s3.Add(item);
            ctrl.Queue.Enqueue(item);
          }
          return;
        }
        {
          StringBuilder sb = new StringBuilder();
          sb.AppendLine("Результат:");
          foreach (var str in urls) sb.AppendLine(str);
          // This branch passes true as the result whatever success was, and the message lists the
          // urls received.
          __HaltAndMail(sb.ToString(), true);
        }
      }
    }

    /// <summary>
    /// A failed download's file is deleted, and a successful one is added to filesToMail. The mail
    /// goes out as a success when the last pending download reports.
    /// </summary>
    private void S3Callback(UniTaskItemS3 sender, bool success, string url, string fName)
    {
      lock (tmr)
      { if (state == UniTaskState.usDisposing) return;
        if (state != UniTaskState.usS3Waiting)
        { logger.Log.ErrorFormat("Unitask-{0}: UidCallback state={1}", taskName, state);
          __LOCK_RestartS1(0);
          return;
        }
        if (!success)
        { InfUnilog($"Не удалось загрузить файл \"{url}\" в \"{fName}\"");
          try { File.Delete(fName); }
          catch (Exception ex) { logger.Log.Error($"Uniask-{taskName}: no file to delete", ex); }
        }
        else
        { logger.Log.InfoFormat("Unitask-{0}: ответ загружен в файл {1}", taskName, fName);
          filesToMail.Add(fName);
        }
        s3?.Remove(sender);
        if (s3.Count == 0)
          __DoSendMail(true);
      }
    }

    /// <summary>
    /// The task log is closed first so that it is complete when attached. Failure adds " **Err** "
    /// after the subject "Uni-taskName". The owner's callback runs before Dispose.
    /// </summary>
    private void __DoSendMail(bool success= true, string msg=null)
    {
      tasklog.Dispose(); tasklog = null;
      ctrl.SendMail($"Uni-{taskName}", success ? "" : " **Err** ", msg, filesToMail);
      
      __LOCK_AllClose();
      state = UniTaskState.usDisposing;
      callback?.Invoke(this, success);
      Dispose();
    }

    private void __HaltAndMail(string msg, bool success = false)
    { __DoSendMail(success, msg);
    }
  }

  /// <summary>
  /// The HtmlQueue item for step 1. It posts the local request file when both the file name and the
  /// path are set, and otherwise GETs the request URL.
  /// </summary>
  public class UniTaskItemS1 : IHtmlQueueItem, IDisposable
  {
    private string request;
    private string fileName;
    private string fileLocal;
    private bool needParse;
    Timer tmr;
    UniTaskItemS1.UniTaskS1Callback callback;

    public UniTaskItemS1(string _request, string file_Name, string file_Local, UniTaskItemS1.UniTaskS1Callback _callback, bool need_Parse = true)
    { request = _request; fileName = file_Name; fileLocal = file_Local; needParse = need_Parse; callback = _callback;
      // The timer is never started. It serves only as the lock that Dispose and Proceed share.
      tmr = new Timer(OnTimerTick);
    }

    /// <summary>
    /// Clearing the callback under the lock means a response that arrives after disposal reports
    /// nothing.
    /// </summary>
    public void Dispose()
    { lock (tmr)
      { tmr?.Dispose();
        this.callback = null;
      }
    }

      private void OnTimerTick(object data)
    {
    }

    //--------------- interface /IHtmlQueueItem/

    public delegate void UniTaskS1Callback(bool success, string UID, string content);


    public void GetParams(out string url, out string _fileName, out string fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
    { delete = false;
      // Always true, so a non-empty fileData is treated as the path of the downloaded request
      // file.
      isLocalFile = true;

      url = request;
      _fileName = fileName;
      fileData = fileLocal;
      // The queue does not read this value.
      timeout = new TimeSpan(0, 2, 0);
    }

    /// <summary>
    /// success means a 2xx status. With needParse, a 500 body is also read, so it can carry the
    /// retry text that S1Callback scans for.
    /// </summary>
    public void Proceed(HttpResponseMessage response)
    {
      bool success = (response != null) && response.IsSuccessStatusCode;
      bool okUrl = success || ( needParse && (response != null) && (response?.StatusCode == HttpStatusCode.InternalServerError)); // InternalServerError тоже разбираем на урлы
      string content = null, uid = null;
      try
      {
        if (okUrl) content = response.Content.ReadAsStringAsync().Result;

        // The ID is the text of the first url element anywhere in the XML. If there is none, or
        // the XML fails to parse, the result is a failure.
        if (success && needParse)
        { XmlDocument xmldoc = new XmlDocument();
          xmldoc.LoadXml(content);
          XmlNode nd = xmldoc.SelectSingleNode("//url");
          if (nd == null)
            success = false;
          else
            uid = nd.InnerText;
        }
      }
      catch (Exception ex) { success = false; logger.Log.Error("Unitask-S1: read answer", ex); }
      lock (tmr)
      { callback?.Invoke(success, (success && needParse) ? uid : content, content);
      }
    }
  }

  /// <summary>
  /// Downloads one reply of a task like EgaHtmlItemS3 and reports it with its address.
  /// </summary>
  class UniTaskItemS3 : IHtmlQueueItem, IDisposable
  {
    private string url;
    private UniTaskCallbackS3 callback;
    private EgaHtmlItemS3 s3;

    /// <summary>
    /// Wraps an EgaHtmlItemS3 and routes its result through S3Callback, which adds this instance
    /// and the url.
    /// </summary>
    public UniTaskItemS3(string f_prefix, string _url, UniTaskCallbackS3 _callback, bool sendAsFile, string _ext = "xml", bool no_zip = false)
    { url = _url; callback = _callback;
      s3 = new EgaHtmlItemS3(f_prefix, _url, S3Callback, _ext, no_zip);
    }

    private void S3Callback(bool success, string fName)
    { callback(this, success, url, fName);
    }

    /// <summary>
    /// Parameters come entirely from the wrapped item.
    /// </summary>
    public void GetParams(out string _url, out string fileName, out string fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
    { s3.GetParams(out _url, out fileName, out fileData, out timeout, out delete, out isLocalFile);
    }

    public void Proceed(HttpResponseMessage response)
    { s3.Proceed(response);
    }

    /// <summary>
    /// Disposes only the wrapped item. The callback reference stays, but UniTask ignores it once
    /// its state is usDisposing.
    /// </summary>
    public void Dispose()
    { s3.Dispose();
    }
  }

  #endregion
}
