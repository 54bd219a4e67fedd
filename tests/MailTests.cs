/*
 * Checks MailQueue against the mail server started by Env. One test shows that a queued mail
 * arrives with its text and both attachments intact and that the attached files are then deleted.
 * The other shows that a send that reaches no server leaves the files in place. Each test polls
 * for up to 30 seconds and disposes the queue before it checks the saved mails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zensania.Queue;

namespace Tests
{
    [Collection("plugin")]
    public class MailTests
    {
        Env env;
        public MailTests(Env _env) { env = _env; }

        List<string> TwoFiles()
        {
            string a = Path.Combine(env.Dir, "a.txt"), b = Path.Combine(env.Dir, "b.zip");
            // Cyrillic text checks that the attachment survives as UTF-8, and raw bytes check that
            // a binary file comes through unchanged.
            File.WriteAllText(a, "первый");
            File.WriteAllBytes(b, new byte[] { 1, 2, 3 });
            return new List<string> { a, b };
        }

        [Fact]
        public void AMailArrivesWithBothAttachmentsThatAreThenDeleted()
        {
            List<string> files = TwoFiles();
            using (MailQueue mails = new MailQueue())
            {
                mails.Enqueue(new MailQueueItem("Ega_srvc: test Task-Mail", "Текст письма", files));
                // Both parts must hold: the mail is saved and neither attachment file remains.
                Assert.True(Env.Wait(() => env.Mails("Task-Mail").Any() && !files.Any(File.Exists), 30));
            }
            Mail mail = env.Mails("Task-Mail").Single();
            Assert.Equal("Текст письма", mail.Text);
            Assert.Equal("первый", Encoding.UTF8.GetString(mail.Files["a.txt"]));
            Assert.Equal(new byte[] { 1, 2, 3 }, mail.Files["b.zip"]);
        }

        [Fact]
        public void WhenTheSendFailsTheAttachmentsStay()
        {
            List<string> files = TwoFiles();
            logger.cryc["msrv"] = "127.0.0.2";
            try
            {
                // Failures logged earlier are counted first, so only a new "Send mail:" line ends
                // the wait.
                int failed = env.Logged("Send mail:");
                using (MailQueue mails = new MailQueue())
                {
                    mails.Enqueue(new MailQueueItem("Ega_srvc: test Task-Lost", "Текст", files));
                    Assert.True(Env.Wait(() => env.Logged("Send mail:") > failed, 30));
                }
                Assert.True(files.All(File.Exists));
                Assert.Empty(env.Mails("Task-Lost"));
            }
            finally
            {
                logger.cryc["msrv"] = "127.0.0.1";
            }
        }
    }
}
