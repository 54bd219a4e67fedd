/*
 * Downloads the file at a given URL into the temp directory and reports its path through a
 * callback. By default the body is streamed into a single-entry zip archive; with noZip it is
 * written as-is under the given extension. The timer is only the lock object that stops a late
 * result after Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Ionic.Zip;

namespace Zensania.Queue
{
    delegate void EgaHtmlCallbackS3(bool success, string fName);

    /// <summary>
    /// Выдача файла-ответа (xml /Ответ) по полученной ссылке (стандарт 3)
    /// </summary>
    class EgaHtmlItemS3 : IHtmlQueueItem, IDisposable
    {
        string dataurl, fprefix, ext;
        bool noZip;
        EgaHtmlCallbackS3 callback;
        Timer tmr;

        public EgaHtmlItemS3(string f_prefix, string _url, EgaHtmlCallbackS3 _callback, string _ext = "xml", bool no_zip = false)
        {
            this.dataurl = _url;
            this.fprefix = f_prefix;
            this.callback = _callback;
            this.ext = _ext;
            this.noZip = no_zip;
            tmr = new Timer(OnTimerTick);
        }

        void OnTimerTick(Object data)
        {
        }

        public void GetParams(out String url, out String fileName, out String fileData, out TimeSpan timeout, out bool delete, out bool isLocalFile)
        {
            delete = false;
            isLocalFile = false;
            url = dataurl;
            fileName = null;
            fileData = null;
            // Five minutes, the longest timeout among these queue items.
            timeout = new TimeSpan(0, 5, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            bool ok = response != null && response.IsSuccessStatusCode;
            string fname = null;

            try
            {
                if(ok)
                {
                    if(noZip)
                    {
                        // GetTempPath ends with a separator, so prefix "a_" and ext "xml" give
                        // <temp>a_<guid>.xml.
                        fname = string.Format("{0}{1}{2}.{3}", Path.GetTempPath(), fprefix, Guid.NewGuid(), ext);
                        using(var fileStream = new FileStream(fname, FileMode.Create, FileAccess.Write))
                        {
                            response.Content.CopyToAsync(fileStream).Wait();
                        }
                    }
                    else
                    {
                        string fileName = string.Format("{0}{1}.{2}", fprefix, Guid.NewGuid(), ext);
                        // For prefix "a_", the archive is <temp>a_<guid>.xml.zip and holds one
                        // entry, a_<guid>.xml.
                        fname = String.Format("{0}{1}.zip", Path.GetTempPath(), fileName);
                        using(ZipFile zip1 = new ZipFile(fname))
                        {
                            // The write delegate runs during Save, so the response is copied
                            // straight into the archive stream with no intermediate file.
                            zip1.AddEntry(fileName, (name, output) =>
                            {
                                response.Content.CopyToAsync(output).Wait();
                            });
                            zip1.Save();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // fname is not reset, so a failure after the path was chosen passes that path
                // along with success false.
                ok = false;
                logger.Log.Error("S3: read answer", e);
            }

            lock(tmr)
            {
                if(callback != null)
                    callback(ok, fname);
            }
        }

        public void Dispose()
        {
            lock(tmr)
            {
                tmr?.Dispose();
                callback = null;
            }
        }
    }
}
