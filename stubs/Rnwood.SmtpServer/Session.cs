// Stand-in for the Rnwood.SmtpServer library, which no package registry serves here:
// one client's session and the messages received in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Rnwood.SmtpServer
{
    public class Session
    {
        public Session(IPAddress clientAddress)
        {
            ClientAddress = clientAddress;
            Messages = new List<Message>();
        }

        public IPAddress ClientAddress { get; private set; }

        public List<Message> Messages { get; private set; }

        /// <summary>
        /// What ended the session in error, null when it ended well
        /// </summary>
        public Exception SessionError { get; internal set; }
    }

    public class Message
    {
        internal byte[] Data;

        public Message(string from)
        {
            From = from;
            To = new string[0];
        }

        public string From { get; private set; }

        /// <summary>
        /// The envelope recipients as the client gave them
        /// </summary>
        public string[] To { get; internal set; }

        /// <summary>
        /// A new stream of the whole message
        /// </summary>
        public Stream GetData()
        {
            return new MemoryStream(Data, false);
        }
    }
}
