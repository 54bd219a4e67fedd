/*
 * Runs the plugin entry point `Egaisdll` through two start and stop cycles. Each call is checked
 * by counting its log line before and after. It also writes conf.xml beside the test binaries, and
 * checks that `env.Setup()` reads the settings from it and returns to defaults once the file is
 * deleted.
 */
using System;
using System.IO;
using egaisdll;
using Xunit;
using Zensania.Queue;

namespace Tests
{
    [Collection("plugin")]
    public class StartStopTests
    {
        Env env;
        public StartStopTests(Env _env) { env = _env; }

        [Fact]
        public void StartRunsTheControllerAndStopEndsItTwice()
        {
            Egaisdll dll = new Egaisdll();
            try
            {
                // Two passes show that a stopped controller can be started again.
                for (int i = 1; i <= 2; i++)
                {
                    // The counts are taken fresh each pass, so each `Start` and each `Stop` must
                    // add exactly one matching log line.
                    int started = env.Logged("** Контроллер запущен"), stopped = env.Logged("** Контроллер остановлен");
                    Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "egaisdl4.dll"), dll.Start());
                    Assert.Equal(started + 1, env.Logged("** Контроллер запущен"));
                    // A null result from `Check` is required while the controller runs.
                    Assert.Null(dll.Check());
                    dll.Stop();
                    Assert.Equal(stopped + 1, env.Logged("** Контроллер остановлен"));
                }
            }
            finally
            {
                dll.Dispose();
                env.Setup();
            }
        }

        [Fact]
        public void ConfXmlBesideTheDllSetsTheSettings()
        {
            string conf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf.xml");
            File.WriteAllText(conf, "<conf><baseaddress>http://127.0.0.1:18081</baseaddress><debugver>1</debugver></conf>");
            try
            {
                env.Setup();
                Assert.Equal("http://127.0.0.1:18081", logger.conf["baseaddress"]);
                Assert.True(logger.debugVer);
                Assert.Null(logger.conf["transportlog"]);
            }
            finally
            {
                File.Delete(conf);
                env.Setup();
            }
            Assert.Equal("http://localhost:8080", logger.conf["baseaddress"]);
            Assert.False(logger.debugVer);
        }
    }
}
