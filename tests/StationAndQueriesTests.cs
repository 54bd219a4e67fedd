/*
 * Runs one controller with no saved FSRAR ID against `UtmServer` on 18080, with a maker server
 * offering two update entries. The constructor clears the registry, writes a three-line transport
 * log and sets `debugVer`. It then writes the update files and starts the controller, whose
 * `updates.Add` collects each update handed on. The tests share that run: the station check and
 * base data, the info mail, queries 12, 23 and 24 with their mails and the deletion of 24's reply,
 * and installation of the newer update. `Dispose` deletes the handed-on files and resets the
 * environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Stubs;
using Xunit;
using Zensania.Queue;

namespace Tests
{
    /// <summary>
    /// One controller against the UTM stand-in with no saved FSRAR ID, the maker's server offering
    /// an update, and debugver on: the station check, the info mail, the queries and the update.
    /// </summary>
    public class RunningController : IDisposable
    {
        public const string Fsrar = "030000000111";
        public const string Utm = "http://127.0.0.1:18080";
        public Env env = Env.Current;
        public UtmServer utm;
        internal EgaController ctrl;
        public List<string> updates = new List<string>();
        public byte[] main = Encoding.UTF8.GetBytes("the new dll");

        public RunningController()
        {
            Env.ClearRegistry();
            string log = Path.Combine(env.Dir, "transport.log");
            // The three lines are why the station test expects "Проверка чтения логов: 3".
            File.WriteAllText(log, "1\n2\n3\n");
            logger.conf["transportlog"] = log;
            logger.debugVer = true;
            byte[] pre = Encoding.UTF8.GetBytes("pre file");
            string files = "http://127.0.0.1:" + Env.MakerPort + "/files/";
            Helpers.Write(Path.Combine(env.MakerDir, "files", "main.bin"), "the new dll");
            Helpers.Write(Path.Combine(env.MakerDir, "files", "old.bin"), "the old dll");
            Helpers.Write(Path.Combine(env.MakerDir, "files", "pre.txt"), "pre file");
            // With `debugVer` on, the entry named `itemdebug` points at old.bin with version
            // 1.0.0.0. The `item` entry, version 99.0, carries the correct size and md5 for
            // main.bin and a pre file. The update test requires main.bin's bytes, so the 99.0
            // entry is the one installed.
            Helpers.Write(Path.Combine(env.MakerDir, "egssrvc", "update", "update.ver"), "<updates>"
                + "<itemdebug name='egaisdl4.dll'><version>1.0.0.0</version><url>" + files + "old.bin</url></itemdebug>"
                + "<item name='egaisdl4.dll'><version>99.0</version><url>" + files + "main.bin</url><size>" + main.Length + "</size><md5>" + Helpers.Md5(main) + "</md5>"
                + "<pre><url>" + files + "pre.txt</url><fname>pre.txt</fname><override>1</override><size>" + pre.Length + "</size><md5>" + Helpers.Md5(pre) + "</md5></pre>"
                + "</item></updates>");
            utm = new UtmServer(18080, Fsrar);
            // The paths collected here are deleted in `Dispose`.
            ctrl = new EgaController(Utm, updates.Add);
        }

        public void Dispose()
        {
            ctrl.Dispose();
            utm.Dispose();
            foreach (string update in updates)
                File.Delete(update);
            env.Setup();
        }
    }

    [Collection("plugin")]
    public class StationAndQueriesTests : IClassFixture<RunningController>
    {
        RunningController run;
        Env env;
        public StationAndQueriesTests(RunningController _run) { run = _run; env = run.env; }

        [Fact]
        public void TheStationCheckReadsTheIdAndTheBaseData()
        {
            Assert.True(Env.Wait(() => env.Logged("** Обновлены baseData") > 0, 40));
            string home = Helpers.Get(RunningController.Utm + "/");
            string info = run.ctrl.GetMainInfo();
            // The base-data date is the text after the first "<pre>" on the UTM home page, up to
            // the next "<". For example, "x<pre>ABC</pre>" gives "ABC".
            Assert.Contains("Дата создания БД: " + home.Split(new[] { "<pre>" }, StringSplitOptions.None)[1].Split('<')[0], info);
            Assert.Contains("PKI: FSRAR-RSA-" + RunningController.Fsrar, info);
            Assert.Contains("Статус лицензии: Лицензия не проверялась", info);
            Assert.Contains("Проверка чтения логов: 3", info);
            // The ID must also be saved in the registry, so a restart would find it.
            Assert.Equal(RunningController.Fsrar, run.ctrl.GetFsrarStation(true));
            using (RegData saved = new RegData())
                Assert.Equal(RunningController.Fsrar, saved.fsrarID);
        }

        [Fact]
        public void TheInfoMailTellsTheStationVersionAndBaseData()
        {
            Assert.True(Env.Wait(() => env.Mails(RunningController.Fsrar + " Task-Info").Any(), 60));
            string text = env.Mails(RunningController.Fsrar + " Task-Info").Single().Text;
            // The mail text must begin with the FSRAR ID, a newline, then the station ID.
            Assert.StartsWith(RunningController.Fsrar + Environment.NewLine + run.ctrl.GetStationId(), text);
            Assert.Contains("Версия сервиса: " + logger.version, text);
            Assert.Contains("PKI: FSRAR-RSA-" + RunningController.Fsrar, text);
        }

        [Fact]
        public void QueriesAreAnsweredZippedMailedAndTwentyFourIsDeleted()
        {
            foreach (var query in new[] { Tuple.Create(12, "ReplyRests"), Tuple.Create(23, "ReplyRestsShop_v2"), Tuple.Create(24, "ReplyNATTN") })
            {
                string subject = RunningController.Fsrar + " Task-" + query.Item1;
                // Each query gets up to 240 s for its mail, which must carry exactly one
                // attachment.
                Assert.True(Env.Wait(() => env.Mails(subject).Any(), 240), subject);
                var zip = env.Mails(subject).Single().Files.Single();
                Assert.Contains("<ns:" + query.Item2, Helpers.Unzip(zip.Value));
                Assert.Contains("<ns:FSRAR_ID>" + RunningController.Fsrar + "</ns:FSRAR_ID>", Helpers.Unzip(zip.Value));
                // The zip named in the mail must disappear from temp within 10 s.
                Assert.True(Env.Wait(() => !File.Exists(Path.Combine(Path.GetTempPath(), zip.Key)), 10));
            }
            // After query 24's reply is deleted from the server, `/opt/out` must still hold
            // ReplyRests but no ReplyNATTN.
            Assert.True(Env.Wait(() => env.Logged("Task-24: документ успешно удален с сервера") > 0, 10));
            string held = Helpers.Get(RunningController.Utm + "/opt/out");
            Assert.Contains("/opt/out/ReplyRests/", held);
            Assert.DoesNotContain("ReplyNATTN", held);
        }

        [Fact]
        public void ANewerUpdateIsInstalledAndHandedOnOnce()
        {
            Assert.True(Env.Wait(() => run.updates.Count > 0, 150));
            // `Single` requires exactly one update handed on, and its bytes must equal main.bin.
            Assert.Equal(run.main, File.ReadAllBytes(run.updates.Single()));
            // The pre file must have been written into the dll folder under its fname.
            Assert.Equal("pre file", File.ReadAllText(Path.Combine(env.DllDir, "pre.txt")));
        }
    }
}
