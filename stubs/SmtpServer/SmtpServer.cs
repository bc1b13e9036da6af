// Stand-in for the farm's outgoing mail server, which the parts reach with System.Net.Mail.SmtpClient: an SMTP server
// on loopback that takes each message (EHLO/HELO, MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT) and writes it, as sent,
// to a .eml file of its mail folder. It relays nothing. Not a real mail server.
//   SmtpServer PORT FOLDER   serves on 127.0.0.1:PORT until stopped.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpServer
{
    public class SmtpServer
    {
        private readonly TcpListener listener;
        private readonly string folder;
        private int count;

        public SmtpServer(int port, string folder)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static int Main(string[] args)
        {
            SmtpServer server = new SmtpServer(int.Parse(args[0]), args[1]);
            server.listener.Start();
            Console.WriteLine("SMTP on 127.0.0.1:{0}, mail to {1} (Ctrl+C stops)", args[0], args[1]);
            while (true)
            {
                server.Answer(server.listener.AcceptTcpClient());
            }
        }

        /// <summary>Serves in the background until the process ends.</summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.AcceptTcpClient());
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                writer.WriteLine("220 localhost SMTP stand-in");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                    switch (command)
                    {
                        case "EHLO":
                        case "HELO":
                        case "MAIL":
                        case "RCPT":
                        case "RSET":
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            StringBuilder message = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                            {
                                message.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            }

                            if (line == null)
                            {
                                // The client went away before the end of the data: no message.
                                return;
                            }

                            Directory.CreateDirectory(folder);
                            File.WriteAllText(Path.Combine(folder, string.Format("{0:yyyyMMddHHmmssfff}-{1:D6}.eml", DateTime.Now, Interlocked.Increment(ref count))), message.ToString(), Encoding.ASCII);
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }
    }
}
