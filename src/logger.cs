/*
 * Static holder that InitLogger fills once: it records the assembly version and folder, configures
 * log4net from a ".logconfig" file beside the DLL, and builds the settings objects, loading
 * conf.xml from that folder. Log, conf and cryc return null until InitLogger has run, so it must
 * be called before anything logs or reads settings.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;

namespace Zensania.Queue {
    class logger {
        private static ILog log;
        private static Utils.Conf cnf;
        private static Utils.Cryconf cry;
        public static Version version;

        public static string dllPath;
        public static string dirPath;
        public static bool debugVer;

        public static void InitLogger() {
            System.Reflection.Assembly asm = typeof(logger).Assembly;
            version = asm.GetName().Version;

            // CodeBase is a file URI, and LocalPath turns it into a file-system path so that
            // dirPath can be taken from it.
            dllPath = new Uri(asm.CodeBase).LocalPath;
            dirPath = Path.GetDirectoryName(dllPath);

            log = LogManager.GetLogger("DLL_LOGGER4");

            //Конфигурационный файл
            XmlConfigurator.Configure(new FileInfo(dllPath + ".logconfig"));

            //Создаем объект конфигурации
            cry = new Utils.Cryconf();
            cry["egais"] = "\\0egais\\0$&?5>";

            cnf = new Utils.Conf();
            cnf["baseaddress"] = "http://localhost:8080";
            cnf.LoadFromFile(Path.Combine(dirPath, "conf.xml"));

            // debugVer is true only when conf.xml yields a non-blank "debugver". Either branch
            // sets cnf["mailto"] from cry["mailto"].
            if(debugVer = !string.IsNullOrWhiteSpace(cnf["debugver"])) {
                //Рассылка на адреса разработчиков
                cry["mailto"] = "-U/c=>U%J!oy%#4";
                cnf["mailto"] = cry["mailto"];
            }
            else {
                cry["mailto"] = "#M.[_`b&N7f+Z>&IISMrb4";
                cnf["mailto"] = cry["mailto"];
            }
            cry["mfrom"] = "7Md'_Ko(05YseB\"J\\";
            cry["pfrom"] = "QrGQV94KrnEqV-6}Q";
            cry["msrv"] = "6O/.j\\s@X9T{O9";
            cry["update"] = "-Ue[=M4x9WW";
            cnf["line"] = "1";
        }
        public static ILog Log {
            get { return log; }
        }
        public static Utils.Conf conf {
            get { return cnf; }
        }
        public static Utils.Cryconf cryc {
            get { return cry; }
        }
    }
}
