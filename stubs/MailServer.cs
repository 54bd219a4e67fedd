// Stand-in for the mail server: SMTP on 127.0.0.1 with STARTTLS and AUTH LOGIN, saving each mail
// it is given as a .eml file in a folder. Its certificate is made with openssl when it starts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class MailServer : IDisposable
    {
        TcpListener listener;
        string folder;
        X509Certificate2 certificate;
        int count;

        public MailServer(int port, string _folder)
        {
            folder = _folder;
            Directory.CreateDirectory(folder);
            certificate = MakeCertificate();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }

        void Session(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream);
                StreamWriter writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                bool tls = false, auth = false, mail = false;
                try
                {
                    writer.WriteLine("220 localhost ESMTP stand-in");
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        string command = line.Split(' ')[0].ToUpperInvariant();
                        if (command == "EHLO" || command == "HELO")
                            writer.Write("250-localhost\r\n250 {0}\r\n", tls ? "AUTH LOGIN" : "STARTTLS");
                        else if (command == "STARTTLS" && !tls)
                        {
                            writer.WriteLine("220 Ready to start TLS");
                            SslStream ssl = new SslStream(stream);
                            ssl.AuthenticateAsServer(certificate);
                            reader = new StreamReader(ssl);
                            writer = new StreamWriter(ssl) { AutoFlush = true, NewLine = "\r\n" };
                            tls = true;
                        }
                        else if (command == "AUTH" && tls && line.ToUpperInvariant().StartsWith("AUTH LOGIN"))
                        {
                            writer.WriteLine("334 VXNlcm5hbWU6");
                            string user = reader.ReadLine();
                            writer.WriteLine("334 UGFzc3dvcmQ6");
                            string password = reader.ReadLine();
                            // Any non-empty user name and password are accepted. A real SMTP
                            // server with AUTH LOGIN checks them against its accounts, so wrong
                            // credentials still pass here.
                            auth = !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password);
                            writer.WriteLine(auth ? "235 Authentication successful" : "535 Authentication failed");
                        }
                        else if (command == "MAIL" || command == "RCPT")
                        {
                            // MAIL and RCPT are treated alike and no address is checked, so RCPT
                            // before MAIL is accepted. A real server answers that order with a 503
                            // error.
                            mail = auth;
                            writer.WriteLine(auth ? "250 OK" : "530 Authentication required");
                        }
                        else if (command == "DATA" && mail)
                        {
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            Save(reader);
                            writer.WriteLine("250 OK");
                        }
                        else if (command == "RSET" || command == "NOOP")
                            writer.WriteLine("250 OK");
                        else if (command == "QUIT")
                        {
                            writer.WriteLine("221 Bye");
                            return;
                        }
                        else
                            writer.WriteLine("503 Bad sequence of commands");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("mail stand-in: {0}", ex.Message);
                }
            }
        }

        void Save(StreamReader reader)
        {
            StringBuilder text = new StringBuilder();
            for (string line; (line = reader.ReadLine()) != "." && line != null;)
                text.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
            string name = Path.Combine(folder, string.Format("{0:yyyyMMdd-HHmmss}-{1}", DateTime.Now, Interlocked.Increment(ref count)));
            File.WriteAllText(name + ".tmp", text.ToString());
            File.Move(name + ".tmp", name + ".eml");
        }

        static X509Certificate2 MakeCertificate()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=localhost");
                OpenSsl(dir, "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                return new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static void OpenSsl(string dir, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("openssl " + arguments + ": " + error);
            }
        }
    }
}
