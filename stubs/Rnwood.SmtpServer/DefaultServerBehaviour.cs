// Stand-in for the Rnwood.SmtpServer library, which no package registry serves here:
// the behaviour that names the port and raises the server's events.
using System;

namespace Rnwood.SmtpServer
{
    public class DefaultServerBehaviour
    {
        public DefaultServerBehaviour(int portNumber)
        {
            PortNumber = portNumber;
        }

        public int PortNumber { get; private set; }

        public event EventHandler<SessionEventArgs> SessionStarted;
        public event EventHandler<SessionEventArgs> SessionCompleted;
        public event EventHandler<MessageEventArgs> MessageReceived;

        internal void OnSessionStarted(object sender, Session session)
        {
            SessionStarted?.Invoke(sender, new SessionEventArgs(session));
        }

        internal void OnSessionCompleted(object sender, Session session)
        {
            SessionCompleted?.Invoke(sender, new SessionEventArgs(session));
        }

        internal void OnMessageReceived(object sender, Message message)
        {
            MessageReceived?.Invoke(sender, new MessageEventArgs(message));
        }
    }

    public class SessionEventArgs : EventArgs
    {
        public SessionEventArgs(Session session)
        {
            Session = session;
        }

        public Session Session { get; private set; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; private set; }
    }
}
