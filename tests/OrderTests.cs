/*
 * Runs the controller against queued orders read from the maker's task folder. `OrdersController`
 * prepares everything before the controller is built: it saves an FSRAR ID and paused state in the
 * registry through `Orders.Save`, writes an update with a hash that cannot match, writes a
 * `task.lst` through `Orders.Write` and writes a query file. Only then does it start `UtmServer`
 * and `EgaController`. `OrderTests` shares that one run and finds each order's mail through
 * `MailOf`. `DestroyTests` saves its own ID, writes its own orders and runs its own controller,
 * then resets the environment in `finally`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Stubs;
using Xunit;
using Zensania.Queue;
using Zensania.Utils;

namespace Tests
{
    /// <summary>
    /// One controller with a saved FSRAR ID in the paused state, whose orders resume and pause it,
    /// try a destroy with another station's wid, and run a request; the update it finds has a wrong md5.
    /// </summary>
    public class OrdersController : IDisposable
    {
        public const string Fsrar = "030000000222";
        public Env env = Env.Current;
        public UtmServer utm;
        internal EgaController ctrl;
        public List<string> updates = new List<string>();
        /// <summary>
        /// The field initializer runs before the constructor body, so this snapshot lists temp
        /// files from before the controller existed. The update test subtracts it to find only
        /// files the controller created.
        /// </summary>
        public string[] tempBefore = Directory.GetFiles(Path.GetTempPath());

        public OrdersController()
        {
            // `Save` clears the registry first, so this run starts with exactly this ID and state.
            // No other test's registry data is left behind.
            Orders.Save(Fsrar, EgaServState.ssPause);
            logger.debugVer = true;
            string files = "http://127.0.0.1:" + Env.MakerPort + "/files/";
            Helpers.Write(Path.Combine(env.MakerDir, "files", "bad.bin"), "a broken download");
            // The md5 is taken over "the new dll", but the URL serves "a broken download". The
            // hash can never match, so the update test expects the mismatch log line and an empty
            // `updates` list.
            Helpers.Write(Path.Combine(env.MakerDir, "egssrvc", "update", "update.ver"), "<updates><itemdebug name='egaisdl4.dll'><version>99.0</version><url>"
                + files + "bad.bin</url><md5>" + Helpers.Md5(Encoding.UTF8.GetBytes("the new dll")) + "</md5></itemdebug></updates>");
            // Order 73 gets a fresh `Guid` as its wid, so it never equals this station's ID. Order
            // 9's request holds only a space. The closing "71", null lists order 71 a second time
            // without rewriting its file; the state test expects only one mail for it.
            Orders.Write(Fsrar, "71", "<task id='71'><state>0</state></task>", "72", "<task id='72'><state>1</state></task>",
                "73", "<task id='73'><state wid='" + Guid.NewGuid() + "'>99</state></task>",
                "8", "<task id='8'><request>/opt/in/QueryPartner</request><file name='Q.xml'>" + Orders.Url(Fsrar, "q.xml") + "</file>"
                    + "<mode step='3'><step0>1</step0><step1 maxcount='3'/><step2 replycount='1'>1</step2></mode></task>",
                "9", "<task id='9'><request> </request><mode step='1'/></task>", "71", null);
            // The `{id}` placeholders are written literally. The request test expects the real
            // FSRAR ID in the reply, not `{id}`.
            Helpers.Write(Path.Combine(env.MakerDir, "egssrvc", "task", Fsrar, "q.xml"), "<?xml version='1.0' encoding='UTF-8'?>\n"
                + "<ns:Documents Version='1.0' xmlns:ns='http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01'><ns:Owner><ns:FSRAR_ID>{id}</ns:FSRAR_ID></ns:Owner>\n"
                + "<ns:Document><ns:QueryPartner><ns:INN>{id}</ns:INN></ns:QueryPartner></ns:Document></ns:Documents>");
            utm = new UtmServer(18081, Fsrar);
            // `updates.Add` collects whatever the controller hands on as an update; the md5 test
            // requires it to stay empty.
            ctrl = new EgaController("http://127.0.0.1:18081", updates.Add);
        }

        /// <summary>
        /// The controller is disposed before `utm`, and `env.Setup()` runs last to reset the shared
        /// environment for the next class in the collection.
        /// </summary>
        public void Dispose()
        {
            ctrl.Dispose();
            utm.Dispose();
            env.Setup();
        }
    }

    static class Orders
    {
        public static string Url(string fsrar, string name)
        {
            return "http://127.0.0.1:" + Env.MakerPort + "/egssrvc/task/" + fsrar + "/" + name;
        }

        /// <summary>task.lst with the orders given as pairs of name and text (no text: listed again)</summary>
        public static void Write(string fsrar, params string[] orders)
        {
            string dir = Path.Combine(Env.Current.MakerDir, "egssrvc", "task", fsrar);
            StringBuilder list = new StringBuilder("<tasks>");
            // `orders` must have an even length; an odd count makes `orders[i + 1]` throw
            // `IndexOutOfRangeException`.
            for (int i = 0; i < orders.Length; i += 2)
            {
                // A null text skips the file but still adds its URL to the list. That is how an
                // order gets listed twice.
                if (orders[i + 1] != null)
                    Helpers.Write(Path.Combine(dir, orders[i] + ".xml"), orders[i + 1]);
                list.Append("<url>" + Url(fsrar, orders[i] + ".xml") + "</url>");
            }
            // `task.lst` is written after every order file it names.
            Helpers.Write(Path.Combine(dir, "task.lst"), list + "</tasks>");
        }

        /// <summary>A saved FSRAR ID and state, as a restart finds them; returns the station ID</summary>
        public static string Save(string fsrar, EgaServState state)
        {
            // Clearing first means a later `new RegData()` sees only this ID and state.
            Env.ClearRegistry();
            using (RegData reg = new RegData())
            {
                reg.UpdateFsrarID(fsrar);
                reg.UpdateServState(state);
                // The returned station ID is what `DestroyTests` puts in a wid so that the destroy
                // matches this station.
                return reg.stationID;
            }
        }
    }

    /// <summary>
    /// xUnit runs classes in the same named collection one after another. Every class here shares
    /// "plugin", so they never overlap on ports, registry or temp folder.
    /// </summary>
    [Collection("plugin")]
    public class OrderTests : IClassFixture<OrdersController>
    {
        OrdersController run;
        Env env;
        public OrderTests(OrdersController _run) { run = _run; env = run.env; }

        /// <summary>
        /// `MailOf("71")` waits for a subject containing " Task-Uni-71". It then requires exactly
        /// one such mail (`Single` throws otherwise), a subject starting with "Ega_srvc:
        /// 030000000222", and a first attachment name containing "-unitask-71-LOG-".
        /// </summary>
        Mail MailOf(string task, int seconds = 40)
        {
            string subject = " Task-Uni-" + task;
            Assert.True(Env.Wait(() => env.Mails(subject).Any(), seconds), subject);
            Mail mail = env.Mails(subject).Single();
            Assert.StartsWith("Ega_srvc: " + OrdersController.Fsrar, mail.Subject);
            Assert.Contains("-unitask-" + task + "-LOG-", mail.Files.Keys.First());
            return mail;
        }

        [Fact]
        public void StateOrdersResumePauseAndRefuseAnotherStationsDestroy()
        {
            Assert.Contains("Прежнее состояние - 1, новое состояние - 0.", MailOf("71").Text);
            Assert.Contains("Прежнее состояние - 0, новое состояние - 1.", MailOf("72").Text);
            Mail refused = MailOf("73");
            Assert.Contains("**Err**", refused.Subject);
            Assert.Contains("Неудачная попытка установить <state>=99", refused.Text);
            // The controller state and the saved registry state are both checked. The refused
            // order 73 must have changed neither.
            Assert.Equal(EgaServState.ssPause, run.ctrl.GetServState());
            using (RegData saved = new RegData())
                Assert.Equal(EgaServState.ssPause, saved.servState);
            // Order 71 is listed twice in `task.lst` but must have run once.
            Assert.Single(env.Mails(" Task-Uni-71"));
        }

        [Fact]
        public void ARequestOrderPostsItsFileAndMailsTheReply()
        {
            Assert.Contains("Пустой request", MailOf("9").Text);
            // This order gets 120 s instead of the default 40.
            Mail mail = MailOf("8", 120);
            var reply = mail.Files.Single(f => f.Key.EndsWith(".zip"));
            Assert.Contains("<ns:FSRAR_ID>" + OrdersController.Fsrar + "</ns:FSRAR_ID>", Helpers.Unzip(reply.Value));
            Assert.Contains("<ns:ReplyPartner><ns:INN>" + OrdersController.Fsrar + "</ns:INN>", Helpers.Unzip(reply.Value));
            // The first attachment is the order's log.
            Assert.Contains("Step1: успешный запрос", Encoding.UTF8.GetString(mail.Files.First().Value));
            // the pause keeps the queries 12, 23 and 24 from running after the resume
            Assert.DoesNotContain("ReplyRests", Helpers.Get("http://127.0.0.1:18081/opt/out"));
        }

        [Fact]
        public void AnUpdateWithAWrongMd5IsDeletedAndNotHandedOn()
        {
            // Up to 150 s is allowed for the download and hash check.
            Assert.True(Env.Wait(() => env.Logged("Task-Update: не совпадает хеш") > 0, 150));
            Assert.Empty(run.updates);
            // If any update-*.bin appeared in temp since the fixture's snapshot, the failed
            // download was left behind.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "update-*.bin").Except(run.tempBefore));
        }
    }

    [Collection("plugin")]
    public class DestroyTests
    {
        Env env;
        public DestroyTests(Env _env) { env = _env; }

        [Fact]
        public void ADestroyOrderWithThisStationsWidDeletesTheDllAndStopEndsAPendingOrder()
        {
            // `Save` returns this station's ID, so order 74's wid matches it, unlike order 73 in
            // the other class.
            string fsrar = "030000000333", station = Orders.Save(fsrar, EgaServState.ssNormal);
            // Order 10's file URL points at 74.xml only to have something downloadable.
            Orders.Write(fsrar, "74", "<task id='74'><state wid='" + station + "'>99</state></task>",
                "10", "<task id='10'><request>/opt/in/QueryPartner</request><file name='Q.xml'>" + Orders.Url(fsrar, "74.xml") + "</file><mode step='1'/></task>");
            logger.dllPath = Path.Combine(env.DllDir, "egaisdl4.dll");
            // The test assembly is copied to the dll path and to its .bak, giving the destroy two
            // real files to delete.
            File.Copy(typeof(logger).Assembly.Location, logger.dllPath, true);
            File.Copy(typeof(logger).Assembly.Location, logger.dllPath + ".bak", true);
            // The snapshot is taken before the controller starts, so the final `Except` sees only
            // files from this run.
            string[] tempBefore = Directory.GetFiles(Path.GetTempPath());
            EgaController ctrl = new EgaController("http://127.0.0.1:18089");
            try
            {
                // Both conditions must hold: the mail for 74 exists, and order 10 has logged its
                // start.
                Assert.True(Env.Wait(() => env.Mails(fsrar + " Task-Uni-74").Any() && env.Logged("Unitask-10: Запуск задачи") > 0, 40));
                Assert.Contains("Прежнее состояние - 0, новое состояние - 99.", env.Mails(fsrar + " Task-Uni-74").Single().Text);
                // Fails if either the dll or its .bak survived.
                Assert.False(File.Exists(logger.dllPath) || File.Exists(logger.dllPath + ".bak"));
                using (RegData saved = new RegData())
                    Assert.Equal(EgaServState.ssDestroy, saved.servState);
            }
            finally
            {
                ctrl.Dispose();
                env.Setup();
            }
            // the stop ends the order 10 before its post: its downloaded file is gone, its log stays
            string log = Directory.GetFiles(Path.GetTempPath()).Except(tempBefore).Single(f => f.EndsWith(".tmp") || f.Contains("-unitask-"));
            Assert.Contains(fsrar + "-unitask-10-LOG-", log);
            File.Delete(log);
        }
    }
}
