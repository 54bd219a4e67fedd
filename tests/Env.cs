/*
 * Builds the shared test setup once for the "plugin" collection: xUnit makes one Env for all the
 * classes in that collection and disposes it at the end. Parallel running is turned off for the
 * assembly, as the tests share port 25, RegData's registry key and the static state of logger. The
 * constructor saves and clears that key, then starts the mail server on port 25 and the file
 * server on 18090 inside a new temp folder. It also accepts any TLS certificate, hooks log capture
 * and sets the hidden values. Dispose undoes each of these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using Stubs;
using Xunit;
using Zensania.Queue;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<Env> { }

    /// <summary>
    /// What all tests share: the logger with the hidden values pointed at the stand-ins, the mail
    /// server on 127.0.0.1:25, the maker's server, and RegData's registry key, restored at the end.
    /// </summary>
    public class Env : IDisposable
    {
        public static Env Current;
        public const int MakerPort = 18090;
        const string RegKey = @"Software\Zensania\egaisdll";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "egaisdl4-tests-" + Guid.NewGuid());
        public string MailDir { get { return Path.Combine(Dir, "mail"); } }
        public string MakerDir { get { return Path.Combine(Dir, "maker"); } }
        public string DllDir { get { return Path.Combine(Dir, "dll"); } }
        MailServer mail;
        FileServer maker;
        Dictionary<string, object> savedReg;
        Capture memory = new Capture();
        string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "egaisdl4.log");
        bool logExisted;

        public Env()
        {
            logExisted = File.Exists(logFile);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
                savedReg = key?.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            ClearRegistry();
            Directory.CreateDirectory(DllDir);
            Directory.CreateDirectory(MakerDir);
            mail = new MailServer(25, MailDir);
            maker = new FileServer(MakerPort, MakerDir);
            // Accepts any certificate for connections that go through ServicePointManager. This
            // lets the mail server's openssl-made self-signed certificate pass during STARTTLS.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // The handler is attached before Setup, so the configuration that InitLogger loads
            // there already gets the capture appender.
            LogManager.GetRepository().ConfigurationChanged += (s, e) => ((Hierarchy)s).Root.AddAppender(memory);
            Setup();
            // Current is set only once every earlier step has succeeded.
            Current = this;
        }

        /// <summary>InitLogger, then the hidden values that the tests need</summary>
        public void Setup()
        {
            logger.InitLogger();
            logger.cryc["msrv"] = "127.0.0.1";
            logger.cryc["mfrom"] = "plugin@localhost";
            logger.cryc["pfrom"] = "secret";
            logger.cryc["update"] = "127.0.0.1:" + MakerPort;
            logger.conf["mailto"] = "support@localhost";
            logger.dirPath = DllDir;
        }

        public int Logged(string text)
        {
            // Locks the same list as DoAppend, as log events can arrive from other threads. The
            // count is the number of messages containing the text: two "Send mail: ..." lines give
            // 2.
            lock (memory.Lines)
                return memory.Lines.Count(l => l.Contains(text));
        }

        public static void ClearRegistry()
        {
            // With false as the second argument, a key that is absent is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
        }

        public static bool Wait(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every 250 ms and returns true as soon as the condition holds. It returns false
            // only after the deadline has passed, so with 30 seconds a false answer comes after
            // slightly more than 30 s.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>The saved mails whose subject holds the text</summary>
        public List<Mail> Mails(string subject)
        {
            // Only .eml files count, so a mail still being written as .tmp is skipped. The order
            // is by file name, which starts with the save time.
            return Directory.GetFiles(MailDir, "*.eml").OrderBy(f => f).Select(f => new Mail(File.ReadAllText(f))).Where(m => m.Subject.Contains(subject)).ToList();
        }

        public void Dispose()
        {
            mail.Dispose();
            maker.Dispose();
            ClearRegistry();
            // The values are written back only if the key existed before the run. Otherwise the
            // cleared key is left absent.
            if (savedReg != null)
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
                    foreach (var value in savedReg)
                        key.SetValue(value.Key, value.Value);
            Directory.Delete(Dir, true);
            LogManager.Shutdown();
            // The log file is removed only if this run created it.
            if (!logExisted)
                File.Delete(logFile);
        }
    }

    /// <summary>Keeps what is logged, across every configuration of log4net</summary>
    class Capture : IAppender
    {
        public List<string> Lines = new List<string>();
        public string Name { get; set; }
        public void Close() { }
        public void DoAppend(LoggingEvent e)
        {
            // DoAppend and Logged use the same lock, so counting never sees the list while it
            // changes.
            lock (Lines)
                Lines.Add(e.RenderedMessage);
        }
    }

    /// <summary>A saved mail: its subject, text and attachments</summary>
    public class Mail
    {
        public string Subject, Text = "";
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public Mail(string eml)
        {
            // Multiline lets ^ and $ match at each line. $ stops before \n but keeps the \r, which
            // Trim then removes.
            Subject = Regex.Match(eml, "^Subject: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
            Match boundary = Regex.Match(eml, "boundary=\"?([^\"\r\n]+)");
            // The text before the first boundary is skipped. A mail without a boundary is handled
            // as one part.
            var parts = boundary.Success ? eml.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None).Skip(1) : new[] { eml };
            // The closing "--" piece after the last boundary has no blank line and is skipped.
            foreach (string part in parts.Where(p => p.Contains("\r\n\r\n")))
            {
                int split = part.IndexOf("\r\n\r\n");
                // Every body, text parts included, is read as base64. A part with a file name
                // becomes an attachment, and any other part is added to Text.
                byte[] body = Convert.FromBase64String(part.Substring(split + 4).Trim());
                Match name = Regex.Match(part.Substring(0, split), "filename=\"?([^\"\r\n;]+)");
                if (name.Success)
                    Files[name.Groups[1].Value] = body;
                else
                    Text += Encoding.UTF8.GetString(body);
            }
        }
    }
}
