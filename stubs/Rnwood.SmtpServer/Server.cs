// Stand-in for the Rnwood.SmtpServer library, which no package registry serves here:
// a small working SMTP server with only the members that SMTPRelay calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Rnwood.SmtpServer
{
    public class Server
    {
        private readonly DefaultServerBehaviour behaviour;
        private TcpListener listener;

        public Server(DefaultServerBehaviour behaviour)
        {
            this.behaviour = behaviour;
        }

        /// <summary>
        /// Listens on the behaviour's port on all addresses, each connection served in its own thread
        /// </summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, behaviour.PortNumber);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session(((IPEndPoint)client.Client.RemoteEndPoint).Address);
            behaviour.OnSessionStarted(this, session);
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    Message message = null;
                    Reply(stream, "220 " + Dns.GetHostName() + " SMTP ready");
                    string line;
                    while ((line = ReadLine(stream)) != null)
                    {
                        string command = line.ToUpperInvariant();
                        if (command.StartsWith("HELO") || command.StartsWith("EHLO"))
                        {
                            Reply(stream, "250 " + Dns.GetHostName());
                        }
                        else if (command.StartsWith("MAIL FROM:"))
                        {
                            message = new Message(Address(line));
                            Reply(stream, "250 OK");
                        }
                        else if (command.StartsWith("RCPT TO:") && message != null)
                        {
                            message.To = message.To.Concat(new[] { Address(line) }).ToArray();
                            Reply(stream, "250 OK");
                        }
                        else if (command == "DATA" && message != null && message.To.Length > 0)
                        {
                            Reply(stream, "354 End data with <CR><LF>.<CR><LF>");
                            message.Data = ReadData(stream);
                            session.Messages.Add(message);
                            behaviour.OnMessageReceived(this, message);
                            message = null;
                            Reply(stream, "250 OK");
                        }
                        else if (command == "RSET")
                        {
                            message = null;
                            Reply(stream, "250 OK");
                        }
                        else if (command == "NOOP")
                        {
                            Reply(stream, "250 OK");
                        }
                        else if (command == "QUIT")
                        {
                            Reply(stream, "221 Bye");
                            break;
                        }
                        else
                        {
                            Reply(stream, "500 Command not recognised or out of sequence");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                session.SessionError = ex;
            }
            behaviour.OnSessionCompleted(this, session);
        }

        /// <summary>
        /// The address of a MAIL FROM or RCPT TO line, without angle brackets and parameters
        /// </summary>
        private static string Address(string line)
        {
            string address = line.Substring(line.IndexOf(':') + 1).Trim();
            if (address.StartsWith("<"))
            {
                return address.Substring(1, Math.Max(address.IndexOf('>') - 1, 0));
            }
            return address.Split(' ')[0];
        }

        /// <summary>
        /// The message lines up to the lone dot, dot-unstuffed, each ending in CRLF
        /// </summary>
        private static byte[] ReadData(NetworkStream stream)
        {
            MemoryStream data = new MemoryStream();
            string line;
            while ((line = ReadLine(stream)) != ".")
            {
                if (line == null)
                {
                    throw new IOException("Connection closed during DATA");
                }
                byte[] bytes = Encoding.GetEncoding(28591).GetBytes((line.StartsWith(".") ? line.Substring(1) : line) + "\r\n");
                data.Write(bytes, 0, bytes.Length);
            }
            return data.ToArray();
        }

        private static string ReadLine(NetworkStream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                line.WriteByte((byte)b);
            }
            return Encoding.GetEncoding(28591).GetString(line.ToArray()).TrimEnd('\r');
        }

        private static void Reply(NetworkStream stream, string reply)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
