/*
 * Runs as a Windows service that accepts mail over SMTP through Rnwood.SmtpServer and writes each
 * received message as an .eml file into a spool folder. A background worker later relays each file
 * through an upstream SMTP server configured in SMTPtest.ini. MessageReceived produces spool files
 * and backgroundWorker1_DoWork consumes them, so the spool directory on disk is the only hand-off
 * between the two threads. For each file, mySendSmtpMail parses it and extracts pdf, tif, xps and
 * jpg attachments into a per-message tmp folder. It then sends a fixed body with those
 * attachments, may copy them to an archive folder, and deletes the temporary files and the .eml.
 * All diagnostics go to a size-capped log file through Log.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.IO;
using Rnwood.SmtpServer;

using System.Data;
using System.Diagnostics;
using System.Text;
using System.Threading;

using System.Collections;
using System.ComponentModel;


namespace smtpRelay
{
    /// <summary>
    /// Windows service class: the service control manager calls OnStart and OnStop, and the SMTP
    /// session threads and the worker thread share this one instance.
    /// </summary>
    public class SMTPRelay : ServiceBase
    {
        /// <summary>
        /// Released by Dispose only when it is non-null.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Runs backgroundWorker1_DoWork on a pool thread once OnStart calls RunWorkerAsync.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        /// <summary>
        /// Created near the end of OnStart; it stays null if OnStart threw earlier, which is why
        /// OnStop checks it.
        /// </summary>
        private Rnwood.SmtpServer.Server SmtpServer1;

        /// <summary>
        /// Service base directory with a backslash appended; the spool, tmp, ini, log and backup
        /// log paths are all built from it.
        /// </summary>
        private string AppPath;
        /// <summary>
        /// Written by MessageReceived and scanned by the worker; MessageReceived recreates it if it
        /// has been removed.
        /// </summary>
        private string SpoolDir;

        /// <summary>
        /// Full spool paths that mySendSmtpMail has already handled. DoWork compares each new file
        /// against them by string equality. The worker trims the oldest entry whenever the count
        /// passes 10000.
        /// </summary>
        private System.Collections.ArrayList arrSentMsgs;
        /// <summary>
        /// Stays null until OnStart runs; WriteToFile swallows the resulting error, so anything
        /// logged before then is lost.
        /// </summary>
        private string logfilepath;
        /// <summary>
        /// Size in bytes above which WriteToFile moves the current log aside before appending.
        /// </summary>
        private long logfilemaxsize = 150000;
        // Set the culture to en-US.
        private CultureInfo nfo = new CultureInfo("en-US");

        /// <summary>
        /// Standard component dispose pattern; the managed components are released only on an
        /// explicit dispose, never from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the worker's DoWork handler and sets ServiceName. WriteToEventLog also uses
        /// ServiceName as the event log source.
        /// </summary>
        private void InitializeComponent()
        {

            backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            backgroundWorker1.WorkerSupportsCancellation = true;
            backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.ServiceName = "syvoVan SMTPRelay";

       }

       
        /// <summary>
        /// All real setup is deferred to OnStart, because paths and the listener depend on the
        /// runtime base directory.
        /// </summary>
        public SMTPRelay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: the paths are set first so Log has a file to write to, then the folders
        /// are prepared, the worker is started, and the listener starts last. Any exception is
        /// logged and swallowed, so OnStart returns normally and the service counts as started even
        /// if the listener failed.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            try
            {
                AppPath = AppDomain.CurrentDomain.BaseDirectory + "\\";
                logfilepath = AppPath + "4OASMTPRelay.log";
				
                SpoolDir = AppPath + "spool\\";
                
                if (!Directory.Exists(SpoolDir))
                {
                    Directory.CreateDirectory(SpoolDir);
                }
                if(!Directory.Exists(AppPath + "tmp"))
                    {
                    Directory.CreateDirectory(AppPath + "tmp");
                    }
                // Removes spool and tmp files older than the DeleteOld setting, including unsent
                // .eml files, before any new mail arrives.
                CleanUpSearches(SpoolDir);
                CleanUpSearches(AppPath + "tmp");

                arrSentMsgs = new System.Collections.ArrayList();
                arrSentMsgs.Add("Hello World");

                // Clears per-message tmp folders left from an earlier run. Directory.Delete
                // without the recursive flag throws on a non-empty folder, and that error is
                // ignored here.
                string[] dirs = Directory.GetDirectories(AppPath + "tmp");
                foreach (string dir in dirs)
                {
                    try
                    {
                        Directory.Delete(dir);
                    }
                    catch
                    {
                    }
                }

                // The worker sleeps WaitTime seconds before its first scan, so the listener is
                // normally running before any spool file is read.
                backgroundWorker1.RunWorkerAsync();

                // Listen port comes from application settings; the three handlers below only log
                // or spool, and never send.
                DefaultServerBehaviour behaviour = new DefaultServerBehaviour(Properties.Settings.Default.ListenPort);

                behaviour.SessionStarted += new EventHandler<SessionEventArgs>(SessionStarted);
                behaviour.SessionCompleted += new EventHandler<SessionEventArgs>(SessionCompleted);
                behaviour.MessageReceived += new EventHandler<MessageEventArgs>(MessageReceived);

                SmtpServer1 = new Rnwood.SmtpServer.Server(behaviour);

                // Begins accepting connections; messages now arrive on the server's own threads
                // and call MessageReceived.
                SmtpServer1.Start();
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }

        }

        /// <summary>
        /// One log line per finished session, including the message count and any session error.
        /// </summary>
        private void SessionCompleted(object sender, SessionEventArgs e)
        {
            Log(String.Format("SESSION END - Address:{0} NoOfMessages:{1} Error:{2}", e.Session.ClientAddress, e.Session.Messages.Count, e.Session.SessionError));
        }

        private void SessionStarted(object sender, SessionEventArgs e)
        {
            Log(String.Format("SESSION START - Address:{0}", e.Session.ClientAddress));
        }

        /// <summary>
        /// Spools one message to disk; the name is unique by tick count. If the first envelope
        /// recipient has no "@" after position 0, that recipient is appended after a "%--%" marker
        /// so mySendSmtpMail can rebuild an address later. Example: recipient "1234" at ticks
        /// 638000 gives spool\638000%--%1234.eml. An address starting with "@" takes the same
        /// marker branch.
        /// </summary>
        private void MessageReceived(object sender, MessageEventArgs e)
        {
            Console.WriteLine(String.Format("MESSAGE RECEIVED - Envelope From:{0} Envelope To:{1}", e.Message.From, String.Join(", ", e.Message.To)));
            try
            {
                // Recreates the spool folder in case it was removed while the service was running.
                if (!Directory.Exists(SpoolDir))
                {
                    Directory.CreateDirectory(SpoolDir);
                }

                string filename;
                if (e.Message.To[0].IndexOf("@") > 0)
                    filename= SpoolDir + DateTime.Now.Ticks.ToString() + ".eml";
                else
                    filename= SpoolDir + DateTime.Now.Ticks.ToString() + "%--%" + PlainName(e.Message.To[0]) + ".eml";
                // The file is created with a buffer size equal to the message length, and the
                // whole message is then read into one array of that length and written out.
                FileStream fs = File.Create(filename, (int)e.Message.GetData().Length);
                Byte[] mybyte = new Byte[(int)e.Message.GetData().Length];
                e.Message.GetData().Read(mybyte, 0, mybyte.Length);
                fs.Write(mybyte, 0, mybyte.Length);
                fs.Close();
                fs.Dispose();
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }

        }


        /// <summary>
        /// Stops the listener first so no new spool files appear. CancelAsync only sets
        /// CancellationPending on the worker.
        /// </summary>
        protected override void OnStop()
        {
            if (SmtpServer1 != null)
                SmtpServer1.Stop();
            backgroundWorker1.CancelAsync();
        }

        /// <summary>
        /// Endless polling loop: sleep WaitTime seconds, list the *.eml files, then either send
        /// each one or delete it as already handled. A failure anywhere in a pass is logged and
        /// followed by one extra WaitTime sleep before the next pass.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    System.Threading.Thread.Sleep(Properties.Settings.Default.WaitTime * 1000);

                    
                    DirectoryInfo sd = new DirectoryInfo(SpoolDir);
                    FileInfo[] ResultFiles = sd.GetFiles("*.eml");

                    foreach (FileInfo f in ResultFiles)
                    {
                        string EmlFile = f.FullName;
                                                
                        // At most one entry is dropped per file examined, so the list stays near
                        // 10001 entries, with the oldest paths forgotten first.
                        if (arrSentMsgs.Count > 10000)
                        {
                            arrSentMsgs.RemoveAt(0);
                        }
                        bool sentalready = false;
                        // Linear, case-sensitive comparison of full paths against every remembered
                        // entry.
                        for (int i = 0; i < arrSentMsgs.Count; i++)
                        {
                            if (EmlFile == arrSentMsgs[i].ToString())
                            {
                                sentalready = true;
                                break;
                            }
                        }

                        if (!sentalready)
                        {
                            mySendSmtpMail(EmlFile);   
                        }
                        else
                        {
                            // The path is remembered because mySendSmtpMail recorded it before
                            // trying to delete it; a file still present means that delete failed,
                            // so it is removed now without being resent.
                            Log("email already sent! " + EmlFile);
                            try
                            {
                                // The return value is ignored; the call only waits for the size to
                                // settle and for exclusive write access before the delete is
                                // tried. Errors are swallowed and the file is tried again on the
                                // next pass.
                                FileIsLocked(EmlFile, 5);
                                File.Delete(EmlFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    System.Threading.Thread.Sleep(Properties.Settings.Default.WaitTime * 1000);
                }
            }
        }

        /// <summary>
        /// Relays one spool file. It parses the file with MimeReader and writes the allowed
        /// attachments to a tmp folder. It builds a System.Web.Mail message with CDO settings from
        /// SMTPtest.ini, archives attachments for archive-domain recipients, and sends when there
        /// is a To address. Finally it records EmlFile in arrSentMsgs and removes the temporary
        /// files and the .eml. On any exception the .eml stays in the spool for the next pass.
        /// </summary>
        private void mySendSmtpMail(string EmlFile)
        {

            string s = "";
            string tmpd = "";
            string ArchivePath = "";
            Boolean ArchiveMsg = false;

            // Without the ini file the spool file is kept and the method sleeps WaitTime seconds.
            // A pass over N files therefore waits N times WaitTime before reaching the next scan.
            if (!File.Exists(AppPath + "SMTPtest.ini"))
            {
                Log("Error! Have not setup smtp connection yet. Please run SMTPTest.exe.");
                System.Threading.Thread.Sleep(Properties.Settings.Default.WaitTime * 1000);
                return;
            }
            DirectoryInfo AttFilesDir;
            FileInfo[] AttFiles;
            IniFile SMTPfile = new IniFile(AppPath + "SMTPtest.ini");
            try
            {
                Random myRandomNo = new Random();
                // Next(1, 500) returns 1 to 499, so the cleanup runs on about one call in 499,
                // whenever the draw is 4.
                int myRandomNoResult = myRandomNo.Next(1, 500);
                if (myRandomNoResult == 4) //clean every 500 emails
                {
                    CleanUpSearches(SpoolDir);
                    CleanUpSearches(AppPath + "tmp");
                }

                // One tmp subfolder per message, named by tick count, so attachments from
                // different messages do not collide.
                tmpd = AppPath + "tmp\\" + DateTime.Now.Ticks.ToString() + "\\";
                glib.Email.MimeReader read = new glib.Email.MimeReader();
                glib.Email.RxMailMessage rxmsg = read.GetEmail(EmlFile);
                // A null result means the file could not be parsed; it is deleted so that it is
                // not retried forever.
                if (rxmsg == null)
                {
                    Log("invalid message, message will be deleted");
                    if (File.Exists(EmlFile))
                    {
                        FileIsLocked(EmlFile, 5); 
                        File.Delete(EmlFile);
                    }                    
                    return;
                }
                if (rxmsg.Attachments.Count > 0)
                {
                    Directory.CreateDirectory(tmpd);
                    foreach (System.Net.Mail.Attachment info in rxmsg.Attachments)
                    {
                        // Name precedence: the Content-Type name parameter, then the
                        // Content-Disposition file name, then a generated tick-based .pdf name.
                        // The name is lowercased and PlainName keeps only its last path segment.
                        if (info.ContentType.Parameters.ContainsKey("name"))
                        {
                            s = tmpd + PlainName(info.ContentType.Parameters["name"].ToLower());
                        }
                        else if(!String.IsNullOrEmpty(info.ContentDisposition.FileName))
                        {
                            s = tmpd + PlainName(info.ContentDisposition.FileName.ToLower());
                        }
                        else
                        {
                            s = tmpd + DateTime.Now.Ticks.ToString() + ".pdf";
                        }

                        // Only these four extensions are written to disk, and only files in tmpd
                        // are attached later, so any other attachment type is dropped from the
                        // relayed mail.
                        if (Path.GetExtension(s).ToLower() == ".pdf" || Path.GetExtension(s).ToLower() == ".tif" || Path.GetExtension(s).ToLower() == ".xps" || Path.GetExtension(s).ToLower() == ".jpg")
                        {//have to check att file format because info.ContentType did not work for base64 coding

                            // If two attachments share a name, the later one replaces the earlier
                            // one.
                            if (File.Exists(s))
                            {
                                File.Delete(s);
                            }

                            using (FileStream fs = new FileStream(s, FileMode.Create))
                            using (BinaryReader r = new BinaryReader(info.ContentStream))
                            {
                                // Copies the attachment stream in 1024-byte chunks until Read
                                // returns 0.
                                byte[] oBytes = new byte[1024];
                                int nWrittenBytes = 0;
                                while ((nWrittenBytes = r.Read(oBytes, 0, oBytes.Length)) > 0)
                                {
                                    fs.Write(oBytes, 0, nWrittenBytes);
                                }
                                r.Close();
                                fs.Flush();
                                fs.Close();
                            }
                        }
                    }
                }


                System.Web.Mail.MailMessage mn = new System.Web.Mail.MailMessage();
                mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserver", SMTPfile.IniReadValue("smtp", "host"));
                mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserverport", int.Parse(SMTPfile.IniReadValue("smtp", "port")));
                // In CDO, sendusing 2 means the message is sent to the configured SMTP server over
                // the network.
                mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusing", 2);
                // Authentication is enabled only when a username is set, and the ssl setting is
                // read only in that case; otherwise the message goes out unauthenticated without
                // SSL.
                if (SMTPfile.IniReadValue("smtp", "username").Trim() != "")
                {
                    mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "1");
                    mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername", SMTPfile.IniReadValue("smtp", "username"));
                    // The password is stored encrypted in the ini file, and myDecrypt must use the
                    // same parameters as myEncrypt to recover it.
                    mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword", myDecrypt(SMTPfile.IniReadValue("smtp", "password")));

                    // Case-sensitive match: only the exact text "true" turns SSL on.
                    if (SMTPfile.IniReadValue("smtp", "ssl") == "true")
                    {
                        mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpusessl", "true");
                    }
                    else
                    {
                        mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpusessl", "false");
                    }
                }
                else
                {
                    mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", "0");
                    mn.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpusessl", "false");
                }
                mn.From = rxmsg.From.Address;

                int msgTo = rxmsg.To.Count;
                int msgCC = rxmsg.CC.Count;
                int msgBcc = rxmsg.Bcc.Count;

                if (msgTo == 0)
                {
                    if (EmlFile.IndexOf("%--%") > 1)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append( Properties.Settings.Default.PrependAddress.Trim());
                        sb.Append(EmlFile.Replace("%--%", "#").Split('#')[1].Replace(".eml", ""));
                        sb.Append(Properties.Settings.Default.DefaultDomain);
                        mn.To = sb.ToString();
                    }
                }
                else
                {
                    // Recipients are joined with ";". The separator is added for every index after
                    // the first, whichever branch that recipient then takes.
                    for (int i = 0; i < msgTo; i++)                    
                    {
                        if (i > 0)
                            mn.To = mn.To + ";";

                        // Archive recipients are those whose address contains ArchiveDomain after
                        // position 0, with ArchiveDomain longer than four characters once trimmed.
                        // Their local part becomes a folder under ArchiveRootPath, and they are
                        // not added to To.
                        if ((rxmsg.To[i].Address.IndexOf(Properties.Settings.Default.ArchiveDomain) > 0) && Properties.Settings.Default.ArchiveDomain.Trim().Length > 4)
                        {
                            ArchivePath = Properties.Settings.Default.ArchiveRootPath + "\\" +  PlainName(rxmsg.To[i].Address.Split('@')[0]) + '\\';
                            ArchiveMsg = true;
                        }
                        else if (rxmsg.To[i].Address.IndexOf("@") > 0)
                        {
                            mn.To = mn.To + rxmsg.To[i].Address;
                        }
                        else
                        {
                            // A bare recipient without "@" is expanded with PrependAddress and
                            // DefaultDomain in the same way as the marker case above.
                            mn.To = mn.To + Properties.Settings.Default.PrependAddress.Trim() + rxmsg.To[i].Address + Properties.Settings.Default.DefaultDomain;
                        }
                    }
                }

                if (msgCC > 0)
                {
                    for (int i = 0; i < msgCC; i++)
                    {
                        if (i > 0)
                            mn.Cc = mn.Cc + ";";
                        // CC and BCC addresses are copied as given, with no expansion or
                        // archiving.
                        mn.Cc = mn.Cc + rxmsg.CC[i].Address;
                    }
                }
                if (msgBcc > 0)
                {
                    for (int i = 0; i < msgBcc; i++)
                    {
                        if (i > 0)
                            mn.Bcc = mn.Bcc + ";";
                        mn.Bcc = mn.Bcc + rxmsg.Bcc[i].Address;
                    }
                }

                mn.Subject = rxmsg.Subject;


                // The original message body is not forwarded; every relayed mail carries the fixed
                // MailBody text from settings.
                mn.Body = "\r\n" + Properties.Settings.Default.MailBody + "\r\n\r\n";

                //do not use async so that all att loaded to the MailAttachment, and then can delete files

                if (Directory.Exists(tmpd))
                {
                    // Attaches every file in tmpd, which holds only the four extensions written
                    // above.
                    AttFilesDir = new DirectoryInfo(tmpd);
                    AttFiles = AttFilesDir.GetFiles("*.*");
                    foreach (FileInfo fileInfo in AttFiles)
                    {
                        System.Web.Mail.MailAttachment att = new System.Web.Mail.MailAttachment(fileInfo.FullName);
                        mn.Attachments.Add(att);
                    }

                    // Archive copies happen before the send, so they exist even if sending later
                    // fails.
                    if (ArchiveMsg)
                    {
                        foreach (FileInfo fileInfo in AttFiles)
                        {
                            if (!Directory.Exists(ArchivePath))
                            {
                                Directory.CreateDirectory(ArchivePath);
                            }
                            if (File.Exists(ArchivePath + fileInfo.Name))
                            {
                                // Avoids overwriting an existing archive file by adding a tick
                                // suffix, for example scan.pdf becomes scan-638000.pdf. Replace
                                // removes every occurrence of the extension text from the name,
                                // not only the final one.
                                string ArchiveFile = ArchivePath + fileInfo.Name.Replace(fileInfo.Extension, "") + "-" + DateTime.Now.Ticks.ToString() + fileInfo.Extension;
                                File.Copy(fileInfo.FullName, ArchiveFile);
                                Log("Archive " + ArchiveFile);
                                // Because EmlFile is recorded here before the send, a send failure
                                // after archiving makes the next pass delete the file instead of
                                // retrying it.
                                arrSentMsgs.Add(EmlFile);
                            }
                            else
                            {
                                File.Copy(fileInfo.FullName, ArchivePath + fileInfo.Name);
                                Log("Archive " + ArchivePath + fileInfo.Name);
                                arrSentMsgs.Add(EmlFile);
                            }
                        }
                    }

                }

                if (mn.To != null)
                {
                    // Mail is sent only when To has more than three non-blank characters. A
                    // message whose recipients were all archive addresses is therefore archived,
                    // logged as nothing to email, and removed.
                    if (mn.To.Trim().Length > 3)
                    {
                        // Setting the static SmtpServer as well as the CDO fields means every send
                        // goes to the ini host.
                        System.Web.Mail.SmtpMail.SmtpServer = SMTPfile.IniReadValue("smtp", "host");
                        System.Web.Mail.SmtpMail.Send(mn);
                        Log("message sent to " + mn.To + " using server " + SMTPfile.IniReadValue("smtp", "host"));
                    }
                    else
                    {
                        Log("nothing to email " + EmlFile);
                    }
                }
                else
                {
                    Log("nothing to email " + EmlFile);
                }

                // Recorded before the .eml is deleted, so if the delete fails the next pass
                // removes the file without sending it again.
                arrSentMsgs.Add(EmlFile);
                rxmsg.Dispose();
               
                if (Directory.Exists(tmpd))
                {
                    // CleanUpAttFiles normally deletes tmpd itself, after the MailMessage has
                    // already read the attachments.
                    CleanUpAttFiles(tmpd);
                }
                if (File.Exists(EmlFile))
                {
                    FileIsLocked(EmlFile, 5);
                    File.Delete(EmlFile);
                }
                if (Directory.Exists(tmpd))
                {
                    // Runs only if tmpd survived CleanUpAttFiles; a non-empty folder makes this
                    // throw and sends control to the catch block.
                    Directory.Delete(tmpd);
                }

            }
            catch (Exception ex)
            {
                // The .eml stays in the spool and is retried on the next pass unless it was
                // already recorded in arrSentMsgs.
                Log(ex.Message);
                // WaitTime times 200 ms is one fifth of the poll interval; for example, WaitTime
                // 10 gives 2000 ms here and again below.
                System.Threading.Thread.Sleep(Properties.Settings.Default.WaitTime * 200);//wait for a while
                try
                {
                    if (Directory.Exists(tmpd))
                    {
                        CleanUpAttFiles(tmpd);
                    }
                    System.Threading.Thread.Sleep(Properties.Settings.Default.WaitTime*200);

                    // Also tries to remove any other empty tmp subfolders; non-empty ones throw,
                    // and that error is ignored.
                    string[] dirs = Directory.GetDirectories(AppPath + "tmp");
                    foreach (string dir in dirs)
                    {
                        try
                        {
                            Directory.Delete(dir);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Log(ex2.Message);
                }
            }
        }


        /// <summary>
        /// Keeps only the last path segment of a name taken from mail data. For example,
        /// "..\a\b.pdf" becomes "b.pdf", and a bare "." or ".." becomes an empty string.
        /// </summary>
        private static string PlainName(string name)
        {
            string fileName = Path.GetFileName(name);
            return (fileName == "." || fileName == "..") ? "" : fileName;
        }

        /// <summary>
        /// Deletes the four allowed attachment types in a per-message tmp folder, waiting for each
        /// file to be free, and then deletes the folder. Paths shorter than 15 characters are
        /// refused. Any file of another type left in the folder makes the final Directory.Delete
        /// throw, which is logged.
        /// </summary>
        public void CleanUpAttFiles(string path)
        {
            System.Threading.Thread.Sleep(100);
            if (path.Length < 15) //somethign wrong, too short
            {
                Log("Path too short, somethign wrong !!!! " + path);
                return;
            }
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                DirectoryInfo sd = new DirectoryInfo(path);
                FileInfo[] ResultFiles;

                ResultFiles = sd.GetFiles("*.pdf");
                foreach (FileInfo f in ResultFiles)
                {
                    FileIsLocked(f.FullName, 5);
                    File.Delete(f.FullName);
                }

                ResultFiles = sd.GetFiles("*.tif");
                foreach (FileInfo f in ResultFiles)
                {
                    FileIsLocked(f.FullName, 5);
                    File.Delete(f.FullName);
                }

                ResultFiles = sd.GetFiles("*.jpg");
                foreach (FileInfo f in ResultFiles)
                {
                    FileIsLocked(f.FullName, 5);
                    File.Delete(f.FullName);
                }

                ResultFiles = sd.GetFiles("*.xps");
                foreach (FileInfo f in ResultFiles)
                {
                    FileIsLocked(f.FullName, 5);
                    File.Delete(f.FullName);
                }

                System.Threading.Thread.Sleep(100);
                Directory.Delete(path);
            }

            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        /// <summary>
        /// Walks the tree depth-first and deletes .eml, .pdf, .tif, .xps and .jpg files last
        /// written more than DeleteOld days ago; for example, 7 means older than a week. Each
        /// directory logs its own count. An error in a subfolder is caught within that recursive
        /// call, so its siblings are still cleaned. Paths shorter than 10 characters are refused.
        /// </summary>
        public void CleanUpSearches(string path)
        {
            try
            {
                if (path.Length < 10) //somethign wrong, too short
                {
                    Log("Path too short, somethign wrong !!!! " + path);
                    return;
                }
                string[] subdirs = Directory.GetDirectories(path);
                foreach (string subdir in subdirs)
                {
                    CleanUpSearches(subdir);
                }

                int NoDays = Properties.Settings.Default.DeleteOld;
                int NoDel = 0;
                DirectoryInfo sd = new DirectoryInfo(path);
                FileInfo[] ResultFiles;

                ResultFiles = sd.GetFiles("*.eml");
                foreach (FileInfo f in ResultFiles)
                {
                    if (f.LastWriteTime < DateTime.Now.AddDays(-NoDays))
                    {
                        f.Delete();
                        NoDel = NoDel + 1;
                    }
                }

                ResultFiles = sd.GetFiles("*.pdf");
                foreach (FileInfo f in ResultFiles)
                {
                    if (f.LastWriteTime < DateTime.Now.AddDays(-NoDays))
                    {
                        f.Delete();
                        NoDel = NoDel + 1;
                    }
                }

                ResultFiles = sd.GetFiles("*.tif");
                foreach (FileInfo f in ResultFiles)
                {
                    if (f.LastWriteTime < DateTime.Now.AddDays(-NoDays))
                    {
                        f.Delete();
                        NoDel = NoDel + 1;
                    }
                }

                ResultFiles = sd.GetFiles("*.xps");
                foreach (FileInfo f in ResultFiles)
                {
                    if (f.LastWriteTime < DateTime.Now.AddDays(-NoDays))
                    {
                        f.Delete();
                        NoDel = NoDel + 1;
                    }
                }

                ResultFiles = sd.GetFiles("*.jpg");
                foreach (FileInfo f in ResultFiles)
                {
                    if (f.LastWriteTime < DateTime.Now.AddDays(-NoDays))
                    {
                        f.Delete();
                        NoDel = NoDel + 1;
                    }
                }
                Log("Deleted " + NoDel.ToString() + " old files.");
            }
            catch (Exception ex)
            {
                Log("Clean up file error " + ex.Message);
            }
        }

        /// <summary>
        /// encrypt the text
        /// </summary>
        public string myEncrypt(string s)
        {
            // Keep these values identical to those in myDecrypt; otherwise passwords already
            // stored in SMTPtest.ini can no longer be decrypted.
            string passPhrase = "PASSPHRASE_PLACEHOLDER";
            string saltValue = "SALT_PLACEHOLDER";
            string hashAlgorithm = "SHA1";
            int passwordIterations = 2;
            string initVector = "PLACEHOLDER_IV16"; // must be 16 bytes
            int keySize = 256;

            return RijndaelSimple.Encrypt(s, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);

        }

        /// <summary>
        /// decrypt the string
        /// </summary>
        public string myDecrypt(string s)
        {
            // Must match myEncrypt exactly; any change invalidates every password already stored
            // in SMTPtest.ini.
            string passPhrase = "PASSPHRASE_PLACEHOLDER";
            string saltValue = "SALT_PLACEHOLDER";
            string hashAlgorithm = "SHA1";
            int passwordIterations = 2;
            string initVector = "PLACEHOLDER_IV16"; // must be 16 bytes
            int keySize = 256;

            return RijndaelSimple.Decrypt(s, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);
        }

        /// <summary>
        /// Check whether teh file is locked for refresh access
        /// </summary>
        public bool FileIsLocked(string sFileName, int iTimesRetry)
        {
            //WIthout copy utility there is no direct way to check if file is locked or currently used by another application. 
            //This below function tries to open the file with write access, and assumes that Read access is free for everybody if write access is free

            int iRetryCount = 0;
            // Starts out locked, so the second loop tries at least once to open the file.
            bool bFileLocked = true;
            FileStream fsFileStream = null;

            //following blocks ensures that the file under current process does not has any data write activity...  
            FileInfo f = new FileInfo(sFileName);
            // The FileInfo length read throws if the file does not exist; every caller shown runs
            // this call inside a try block.
            long lastLen = f.Length;
            System.Threading.Thread.Sleep(200);
            // Waits until the size is non-zero and unchanged between two reads 100 ms apart,
            // trying up to 100 times, or about 10 seconds. A zero-length file never settles and
            // uses all 100 tries.
            for (iRetryCount = 1; iRetryCount <= 100; iRetryCount++)
            {
                f.Refresh();
                if (f.Length == lastLen & f.Length > 0)
                {
                    break;
                }
                lastLen = f.Length;
                    System.Threading.Thread.Sleep(100);
            }
       

            //End :: Code to check whether the process has any read/write activity ...


            for (iRetryCount = 0; iRetryCount <= iTimesRetry; iRetryCount++)
            {
                // Checked at the top of each pass, so after a successful open the loop ends on the
                // next iteration without another sleep.
                if (bFileLocked == false) // the previous iteration found that the file is free for access, so we can exit the loop
                {
                    break;
                }

                System.Threading.Thread.Sleep(100); //If the process is going to access the file subsequently, give some small time for the process to gain hold on the file.
                try
                {

                    // An exclusive write open succeeds only when no other handle holds the file.
                    // Each failure adds 1.1 seconds, so iTimesRetry 5 allows up to six attempts.
                    fsFileStream = new FileStream(sFileName, FileMode.Open, FileAccess.Write, FileShare.None);

                    if (fsFileStream.CanWrite)
                    {
                        bFileLocked = false;
                    }

                    fsFileStream.Flush();
                    fsFileStream.Close();
                }

                catch
                {
                    System.Threading.Thread.Sleep(1000);//wait for 1 second to retry the next time

                }
            }

            // True means every attempt failed; callers here ignore the value and delete anyway.
            return bFileLocked;

        }

        /// <summary>
        /// Wraps a single message so all logging goes through the array overload.
        /// </summary>
        public void Log(string content)
        {
            string[] contents = { content };
            Log(contents);
        }

        /// <summary>
        /// a new method to log, compliant with other logs.
        /// </summary>
        /// <param name="content"></param>	
        public void Log(string[] content)
        {
           
            // Logging goes to the file only; WriteToEventLog is a separate route that Log does not
            // use.
            WriteToFile(content);
        }
        /// <summary>
        ///Write string array to EventLog
        /// </summary>
        /// <param name="content"></param>	
        public void WriteToEventLog(string[] content)
        {
            foreach (string s in content)
            {
                // Uses ServiceName as the event source, with event id 0 for every entry.
                EventLog.WriteEntry(this.ServiceName, PrepareLine(s), EventLogEntryType.Information, 0);
            }
        }

        /// <summary>
        /// Write string array to log file
        /// </summary>
        /// <param name="content"></param>	
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void WriteToFile(string[] content)
        {
            // Synchronized locks on this instance, so session threads and the worker cannot
            // interleave writes or rotations. When the log is larger than logfilemaxsize it
            // replaces backup.log, so at most two log files exist. All errors are swallowed, and a
            // failed write is silent.
            try
            {
                if (File.Exists(logfilepath))
                {
                    FileInfo F = new FileInfo(logfilepath);
                    if (F.Length > logfilemaxsize)
                    {
                        string appendpath = AppPath + "backup.log";
                        if (File.Exists(appendpath))
                        {
                            File.Delete(appendpath);
                        }
                        File.Move(logfilepath, appendpath);
                    }
                }
                StreamWriter w = File.AppendText(logfilepath);
                foreach (string s in content)
                {
                    w.Write(PrepareLine(s));
                }
                w.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefixes an en-US timestamp. CRLF is appended unless a newline appears at index 2 or
        /// later: "abc\n" gets no extra line end, but "a\nb" has its newline at index 1 and still
        /// gets one.
        /// </summary>
        public string PrepareLine(string line)
        {
            if(line.IndexOf("\n") > 1)
            {
                return DateTime.Now.ToString(nfo) + ": " + line;
            }
            else
            {
                return System.DateTime.Now.ToString(nfo) + ": " + line + "\r\n";
            }
        }


    }





}
