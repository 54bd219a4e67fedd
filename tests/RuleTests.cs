/*
 * Checks smaller parts of the queue directly, and one controller against a UTM that refuses every
 * request. `EgaUidParserItem` is tested for counting distinct URLs and for its time-based end.
 * `EgaUidParser` is tested for telling a ticket URL from a reply URL. `EgaTaskDownloadItem` is
 * tested for refusing a file name that leads out of the dll folder. `BusyUtm` records when each
 * rests query arrives, so the gap between retries can be measured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml;
using Stubs;
using Xunit;
using Zensania.Queue;
using Zensania.Utils;

namespace Tests
{
    [Collection("plugin")]
    public class RuleTests
    {
        Env env;
        public RuleTests(Env _env) { env = _env; }

        [Fact]
        public void AParserItemCountsEachUrlOnceUntilTheWantedCount()
        {
            EgaUidParserItem item = new EgaUidParserItem("uid", null, 2);
            // With a wanted count of 2, the first URL returns false. The same URL in other letter
            // case is not counted again, so it also returns false. A second distinct URL reaches 2
            // and returns true.
            Assert.False(item.CheckUrl("/opt/out/ReplyRests/1"));
            Assert.False(item.CheckUrl("/OPT/OUT/ReplyRests/1"));
            Assert.True(item.CheckUrl("/opt/out/ReplyRests/2"));
            Assert.Equal(2, item.urls.Count);
        }

        [Fact]
        public void AParserItemEndsAfterTheWaitWithItsMinimumOrAtTheCancel()
        {
            DateTime now = DateTime.Now;
            bool success;
            // As traced below: with no URL at 120 s the item has not ended. With one URL it has
            // not ended at 30 s but ends with success at 61 s. A separate item with the count 600
            // ends without success at 601 s.
            EgaUidParserItem item = new EgaUidParserItem("uid", null, 3, 600, 1, 60);
            Assert.False(item.CheckTimeout(now.AddSeconds(120), out success));
            Assert.False(success);
            item.CheckUrl("/opt/out/ReplyRests/1");
            Assert.False(item.CheckTimeout(now.AddSeconds(30), out success));
            Assert.True(item.CheckTimeout(now.AddSeconds(61), out success));
            Assert.True(success);
            Assert.True(new EgaUidParserItem("uid", null, 1, 600).CheckTimeout(now.AddSeconds(601), out success));
            Assert.False(success);
        }

        [Fact]
        public void TheParserTellsATicketFromAReply()
        {
            var notTicket = new Dictionary<string, bool>();
            using (HtmlQueue queue = new HtmlQueue("http://127.0.0.1:18089"))
            using (EgaUidParser parser = new EgaUidParser(queue))
            {
                // Each callback stores its `answer` under its replyId. The assertions require
                // false for the Ticket URL and true for the ReplyRests URL.
                parser.AddItem("t", (answer, urls, success) => notTicket["t"] = answer);
                parser.AddItem("r", (answer, urls, success) => notTicket["r"] = answer);
                string list = "<A><url replyId='t'>http://127.0.0.1/opt/out/Ticket/1</url><url replyId='r'>http://127.0.0.1/opt/out/ReplyRests/2</url></A>";
                // The same list is proceeded twice; each flag keeps the last value written.
                for (int i = 0; i < 2; i++)
                    parser.Proceed(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(list) });
            }
            Assert.False(notTicket["t"]);
            Assert.True(notTicket["r"]);
        }

        [Fact]
        public void APreFileLeadingOutOfTheDllFolderIsRefusedAndStopsTheUpdate()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<item name='egaisdl4.dll'><version>99.0</version><url>http://127.0.0.1:18089/main.bin</url>"
                + "<pre><url>http://127.0.0.1:18089/pre.txt</url><fname>../pre.txt</fname><override>1</override></pre></item>");
            bool? result = null;
            // `Assert.False` on a `bool?` fails for null. So the callback must have run with false
            // before `Start(true)` returned.
            new EgaTaskDownloadItem(null, doc.DocumentElement["pre"], new EgaTaskDownload(null, doc.DocumentElement, (success, node, fName) => result = success)).Start(true);
            Assert.False(result);
        }

        /// <summary>A UTM that refuses every request and asks for a retry in 10 s</summary>
        class BusyUtm : HttpStub
        {
            public List<DateTime> posts = new List<DateTime>();
            public BusyUtm() : base(18082) { }

            protected override void Handle(HttpListenerContext ctx)
            {
                // Only QueryRests posts are timed; every request still gets the 500 answer.
                if (ctx.Request.Url.AbsolutePath == "/opt/in/QueryRests")
                    lock (posts)
                        posts.Add(DateTime.Now);
                Answer(ctx, 500, "<error>Повторите отправку документа через 10 сек</error>");
            }
        }

        [Fact]
        public void WithASavedIdTheQueriesStartAtOnceAndWaitAsTheUtmAsks()
        {
            // With an ID already saved, the queries start without waiting for a station check.
            Orders.Save("030000000444", EgaServState.ssNormal);
            using (BusyUtm utm = new BusyUtm())
            {
                EgaController ctrl = new EgaController("http://127.0.0.1:18082");
                try
                {
                    Assert.True(Env.Wait(() => utm.posts.Count >= 2, 45));
                }
                finally
                {
                    ctrl.Dispose();
                }
                double wait = (utm.posts[1] - utm.posts[0]).TotalSeconds;
                // The UTM asks for 10 s, but the gap must fall between 13 and 20 s. For example,
                // posts 15 s apart pass, and posts 10 s apart fail.
                Assert.InRange(wait, 13, 20);
            }
        }
    }
}
