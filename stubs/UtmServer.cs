// Stand-in for the UTM, the EGAIS transport module of the shop. Its home page shows the FSRAR ID it
// was started with, its start as the base's date and the dates of what it holds. POST /opt/in/<Type>
// takes a document (multipart xml_file) and files a reply built from it: Query<X> gives Reply<X>
// of the sender, anything else a Ticket. GET /opt/out lists the replies held, and each is read and
// deleted at /opt/out/<Doc>/<n>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Stubs
{
    public class UtmServer : HttpStub
    {
        class Reply
        {
            public int n;
            public string doc, replyId, xml;
            public DateTime time;
        }

        string fsrarID;
        DateTime created = DateTime.Now;
        List<Reply> replies = new List<Reply>();
        int count;

        public UtmServer(int port, string fsrar_ID) : base(port)
        {
            fsrarID = fsrar_ID;
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, method = ctx.Request.HttpMethod;
            string[] parts = path.Split('/');
            Reply reply = parts.Length == 5 && parts[2] == "out" ? replies.FirstOrDefault(r => path == "/opt/out/" + r.doc + "/" + r.n) : null;
            if (path == "/" && method == "GET")
                Answer(ctx, 200, HomePage(), "text/html; charset=utf-8");
            else if (path.StartsWith("/opt/in/") && method == "POST")
                Answer(ctx, 200, string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><A><url>{0}</url><ver>2</ver></A>", File(ReadXmlFile(ctx.Request))));
            else if (path == "/opt/out" && method == "GET")
                Answer(ctx, 200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><A>"
                    + string.Concat(replies.Select(r => string.Format("<url replyId=\"{0}\">http://{1}/opt/out/{2}/{3}</url>", r.replyId, ctx.Request.Url.Authority, r.doc, r.n)))
                    + "<ver>2</ver></A>");
            else if (reply != null && method == "GET")
                Answer(ctx, 200, reply.xml);
            else if (reply != null && method == "DELETE")
            {
                replies.Remove(reply);
                Answer(ctx, 200, "");
            }
            else
                Answer(ctx, 404, "Not found", "text/plain");
        }

        string HomePage()
        {
            string oldest = replies.Count > 0 ? replies.Min(r => r.time).ToString("yyyy-MM-dd HH:mm:ss") : "отсутствует";
            // The key and certificate term shown is always one year from the start of this
            // process. A real UTM shows the dates of its actual certificates.
            string term = string.Format("с {0:yyyy-MM-dd} по {1:yyyy-MM-dd}", created, created.AddYears(1));
            return "<html><body><div id=\"home\">"
                + "<h3>Дата создания базы данных: </h3><pre>" + created.ToString("yyyy-MM-dd HH:mm:ss") + "</pre>"
                + "<h3>Дата самого старого неотправленного розничного документа: </h3><pre>" + oldest + "</pre>"
                + "<h3>Срок действия сертификата: </h3><pre>PKI: FSRAR-RSA-" + fsrarID + " " + term + "</pre><pre>ГОСТ: " + term + "</pre>"
                + "<h3>Ключи: </h3><pre id=\"RSA\">RSA " + term + "</pre><pre id=\"GOST\">ГОСТ " + term + "</pre>"
                + "<h3>Статус лицензии: </h3><pre>Лицензия не проверялась</pre>"
                + "</div></body></html>";
        }

        static string ReadXmlFile(HttpListenerRequest request)
        {
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string boundary = "--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            string part = body.Split(new[] { boundary }, StringSplitOptions.None).First(p => p.Contains("name=xml_file") || p.Contains("name=\"xml_file\""));
            return part.Substring(part.IndexOf("\r\n\r\n") + 4).TrimEnd('\r', '\n');
        }

        /// <summary>Files the reply to a posted document and returns its replyId</summary>
        string File(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement query = doc.SelectSingleNode("//*[local-name()='Document']/*") as XmlElement;
            string sender = doc.SelectSingleNode("//*[local-name()='FSRAR_ID']")?.InnerText;
            Reply reply = new Reply { n = ++count, replyId = Guid.NewGuid().ToString(), time = DateTime.Now };
            if (query != null && query.LocalName.StartsWith("Query"))
            {
                // The reply only renames Query<X> to Reply<X> and keeps the query's children and
                // the rest of the posted document. A real UTM returns the answer data received
                // from EGAIS.
                reply.doc = "Reply" + query.LocalName.Substring(5);
                XmlElement answer = doc.CreateElement(query.Prefix, reply.doc, query.NamespaceURI);
                while (query.HasChildNodes)
                    answer.AppendChild(query.FirstChild);
                query.ParentNode.ReplaceChild(answer, query);
                reply.xml = doc.OuterXml;
            }
            else
            {
                // Every other document gets a ticket with the conclusion Accepted. A real UTM can
                // also return a rejecting ticket.
                reply.doc = "Ticket";
                reply.xml = string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Documents><Owner><FSRAR_ID>{0}</FSRAR_ID></Owner><Document><Ticket>"
                    + "<TicketDate>{1:s}</TicketDate><DocType>{2}</DocType><Result><Conclusion>Accepted</Conclusion></Result></Ticket></Document></Documents>",
                    sender, reply.time, query?.LocalName);
            }
            replies.Add(reply);
            return reply.replyId;
        }
    }
}
