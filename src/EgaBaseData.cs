/*
 * Scrapes status values out of a server HTML page and formats them as a plain-text report. Load
 * runs one regex for six values and a second regex for the license status. Either match can fail
 * on its own, and a failed match leaves the earlier values of its fields untouched. AsString lays
 * the stored strings out line by line, so it can be called before any Load and then prints empty
 * values.
 */
using System;
using System.Text.RegularExpressions;

namespace Zensania.Queue
{
    /// <summary>
    /// Данные из базы; читаются при обращении к базе на сервере
    /// </summary>
    class EgaBaseData
    {
        string baseDate;    // adata @Дата создания базы данных
        string lastDoc;     // datt @Дата самого старого неотправленного розничного документа
        string sert1,       // dt // @Срок действия сертификата PKI
               sert2;       // dt // @Срок действия сертификата FSRAR
        string sertRSA;     // td @RSA
        string sertGOST;    // td @&#1043;&#1054;&#1057;&#1058;
        string lic;         // td @&#1057;&#1090;&#1072;&#1090;&#1091;&#1089; &#1083;&#1080;&#1094;&#1077;&#1085;&#1079;&#1080;&#1080;
        public EgaBaseData()
        {
        }

        public EgaBaseData(string content)
        {
            this.Load(content);
        }

        public void Load(string content)
        {
            // All six sections must appear in exactly this order, because greedy .* with
            // Singleline spans newlines between them. Each capture stops at the first '<' or
            // double quote. Groups 3 and 4 keep their leading "PKI" and "ГОСТ" text.
            Regex rlast = new Regex("Дата создания базы данных:\\s*</h3>[^<]*<pre>([^<\"]*)</pre>.*"
                + "Дата самого старого неотправленного розничного документа:\\s*</h3>[^<]*<pre>([^<\"]*)</pre>.*"
                + "Срок действия сертификата:\\s*</h3>[^<]*<pre>.*(PKI[^<\"]*)</pre>.*"
                + "<pre>.*(ГОСТ[^<\"]*)</pre>.*<pre id=\"RSA\"[^>]*>([^<\"]*)</pre>.*<pre id=\"GOST\"[^>]*>([^<\"]*)</pre>"
                , RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var m = rlast.Match(content);
            if(m.Success)
            {
                baseDate = m.Groups[1].Value;
                lastDoc = m.Groups[2].Value;
                sert1 = m.Groups[3].Value;
                sert2 = m.Groups[4].Value;
                sertRSA = m.Groups[5].Value;
                sertGOST = m.Groups[6].Value;
            }
            // Kept apart from the main regex so the license block can still be read when the other
            // sections are missing. An optional img tag and any whitespace or &nbsp; before the
            // text are skipped.
            Regex rlic = new Regex("Статус лицензии:\\s*</h3>[^<]*<pre>(?:<img[^>]*>)?(?:\\s|&nbsp;)*([^<\"]*)</pre>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var mlic = rlic.Match(content);
            if (mlic.Success)
            {
                lic = mlic.Groups[1].Value;
            }
        }

        public string AsString()
        {
            // The labels for the oldest document and the certificate dates end in a newline, so
            // those values land on the next line: "Срок действия сертификата:", then sert1, then
            // sert2. Index 13 is reused as the final newline, and a blank lic prints the
            // placeholder.
            return String.Format("Дата создания БД: {0}{1}"
                + "Дата самого старого неотправленного розничного документа:{2}{3}{4}"
                + "Срок действия сертификата:{5}{6}{7}{8}{9}Сертификат RSA: {10}{11}Сертификат ГОСТ: {12}{13}"
                + "Статус лицензии: {14}{13}",
                baseDate, Environment.NewLine, Environment.NewLine, lastDoc, Environment.NewLine, Environment.NewLine, sert1, Environment.NewLine, sert2,
                Environment.NewLine, sertRSA, Environment.NewLine, sertGOST, Environment.NewLine, String.IsNullOrWhiteSpace(lic) ? "** нет данных **" : lic);
        }
    }
}
