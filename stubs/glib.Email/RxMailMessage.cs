// Stand-in for the glib.Email library, which can't be had: a received mail message.
namespace glib.Email
{
    public class RxMailMessage : System.Net.Mail.MailMessage
    {
    }
}
