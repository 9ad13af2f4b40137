// Stand-in for the glib.Email library, which can't be had: reads a mail file into an
// RxMailMessage, handing the MIME parsing to MimeKit.
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using MimeKit;

namespace glib.Email
{
    public class MimeReader
    {
        /// <summary>
        /// The mail message in the file, or null when the file holds none
        /// </summary>
        public RxMailMessage GetEmail(string path)
        {
            MimeMessage message;
            try
            {
                message = MimeMessage.Load(path);
            }
            catch (FormatException)
            {
                return null;
            }
            RxMailMessage mail = new RxMailMessage();
            mail.From = ToMailAddress(message.From.Mailboxes.FirstOrDefault());
            AddAddresses(mail.To, message.To);
            AddAddresses(mail.CC, message.Cc);
            AddAddresses(mail.Bcc, message.Bcc);
            mail.Subject = message.Subject;
            foreach (MimePart part in message.Attachments.OfType<MimePart>())
            {
                MemoryStream content = new MemoryStream();
                part.Content.DecodeTo(content);
                content.Position = 0;
                Attachment attachment = new Attachment(content, new System.Net.Mime.ContentType(part.ContentType.MimeType));
                if (part.ContentType.Name != null)
                {
                    attachment.ContentType.Name = part.ContentType.Name;
                }
                attachment.ContentDisposition.FileName = part.ContentDisposition.FileName;
                mail.Attachments.Add(attachment);
            }
            return mail;
        }

        /// <summary>
        /// Adds the mailboxes that a MailAddress can hold, leaving out the others (a name without a domain)
        /// </summary>
        private static void AddAddresses(MailAddressCollection addresses, InternetAddressList list)
        {
            foreach (MailAddress address in list.Mailboxes.Select(ToMailAddress).Where(a => a != null))
            {
                addresses.Add(address);
            }
        }

        private static MailAddress ToMailAddress(MailboxAddress mailbox)
        {
            try
            {
                return mailbox == null ? null : new MailAddress(mailbox.Address, mailbox.Name);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
