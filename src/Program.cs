using System.ServiceProcess;

namespace smtpRelay
{
    static class Program
    {
        /// <summary>
        /// The main entry point: runs the service under the service host.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new SMTPRelay());
        }
    }
}
