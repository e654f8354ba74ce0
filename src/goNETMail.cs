/*
 * Sends one email over SMTP from command-line arguments and reports the outcome through the
 * process exit code. Main reads ten positional arguments (from, to, subject or FILE, text or
 * filename, server, port, security mode, user, password, error file), builds a MailMessage, adds
 * any attachments, then configures an SmtpClient and sends. Each stage catches its own exceptions:
 * parameter problems end with 98, send problems end with 99, and a failed attachment only logs a
 * warning. Messages go to the console and, once an error file has been named, are also appended to
 * that file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;

namespace goNETMail
{
    class Program
    {

        /// <summary>
        /// Exit codes are 0 on success or a passed verify, 97 when the verify check fails, 98 for
        /// missing or bad parameters, and 99 when configuring or sending fails.
        /// </summary>
        const int cERROR_OK = 0;
        const int cERROR_VERIFY = 97;
        const int cERROR_PARAM = 98;
        const int cERROR_SEND = 99;

        static void Main(string[] args)
        {
            string sErrorFile = "";
            // Attachment paths read from the message file are stored here, with 10 fixed slots;
            // iCountAttch counts how many are filled.
            string[] sAttachments = new string[10];
            int iCountAttch = 0;
            MailMessage os_msg;

            Console.WriteLine("Sentry-go .NET SMTP Mail Utility, v6.0");
            Console.WriteLine("Reading parameters ...");

            // Read Parameters
            try
            {
                // A missing args[0] throws IndexOutOfRangeException here, which the catch below
                // turns into the usage text and exit code 98. In /verify mode nothing else is read
                // or sent.
                if (args[0].ToLower() == "/verify")
                {
                    try
                    {
                        // This only checks that the mail types can be constructed; both objects
                        // are discarded.
                        MailMessage os_verifyMsg = new MailMessage();
                        SmtpClient os_client = new SmtpClient();
                    }
                    catch (Exception err)
                    {
                        Environment.ExitCode = cERROR_VERIFY;
                        return;
                    }

                    Environment.ExitCode = cERROR_OK;
                    return;
                }


                // The error file is handled before the message is built, so later errors can be
                // appended to it. Errors thrown before this point, such as too few arguments,
                // reach only the console because sErrorFile is still empty. NONE in any letter
                // case turns file logging off.
                if (args[9].ToLower() != "none")
                {

                    //Erase error file content
                    if (args[9].Length > 0)
                    {
                        // Opening with append set to false creates or empties the file, so each
                        // run starts a fresh log; every later write opens it with append set to
                        // true.
                        StreamWriter swErrorFile = new StreamWriter(args[9], false);
                        swErrorFile.Close();
                    }

                    sErrorFile = args[9];

                }

                os_msg = new MailMessage();
                os_msg.To.Add(args[1]);
                os_msg.From = new MailAddress(args[0]);

                // With FILE as the subject argument, args[3] names a file. Its leading ATTACH:
                // lines list attachments, its first other line is the subject, and the rest is the
                // body.
                if (args[2].ToLower() == "file")
                {
                    StreamReader sFile = File.OpenText(args[3]);  // FileNotFoundException if file does not exist
                    string sFileLine = "";
                    string sSubject = "";
                    while (true)
                    {
                        // At end of file ReadLine returns null, which becomes an empty line; that
                        // line takes the subject branch and ends the loop with the default
                        // subject.
                        sFileLine = sFile.ReadLine() ?? "";
                        sFileLine = sFileLine.Trim();
                        // The prefix test ignores case, so attach: also counts. Example: the lines
                        // "ATTACH: a.log", "Disk low", "Check drive C" give one attachment a.log,
                        // the subject "Disk low" and the body "Check drive C".
                        if (sFileLine.Length >= 7 && sFileLine.Substring(0, 7).ToUpper() == "ATTACH:")
                        {
                            // Only the first 10 ATTACH lines are kept; each further one is
                            // reported and skipped, and reading continues.
                            if (iCountAttch >= 10)
                            {
                                Console.WriteLine("Warning: No. attachments exceeds 10. The file " + sFileLine.Substring(7) + " will be ignored");
                                if (sErrorFile.Length > 0)
                                {
                                    StreamWriter swErrorFile = new StreamWriter(sErrorFile, true);
                                    swErrorFile.WriteLine("Warning: No. attachments exceeds 10. The file " + sFileLine.Substring(7) + " will be ignored");
                                    swErrorFile.Close();
                                }
                            }
                            else
                            {
                                sAttachments[iCountAttch] = sFileLine.Substring(7).Trim();
                                iCountAttch++;
                            }
                        }
                        else
                        {
                            sSubject = sFileLine.Trim();
                            if (sSubject.Length == 0)                               // default subject
                                sSubject = "Sentry-go Generated Title";
                            // A blank line before the subject also ends the loop here with the
                            // default subject, and everything after it becomes the body.
                            break;
                        }
                    }

                    // The body is everything after the subject line, trimmed; an empty remainder
                    // gets the default text.
                    string sText = sFile.ReadToEnd();
                    sText = sText.Trim();
                    if (sText.Length == 0)                              // default text
                        sText = "Sentry-go Generated Message";

                    os_msg.Subject = sSubject;
                    os_msg.Body = sText;

                }
                else
                {
                    os_msg.Subject = args[2];                               // default subject not needed
                    os_msg.Body = args[3];                                  // default text not needed
                }
            }
            catch (Exception err)
            {

                Console.WriteLine("Error: One or more parameters are missing or incorrect ...\n" +
                    "\n" +
                    "       goNETMail [From]\n" +
                    "                 [To]\n" +
                    "                 [Subject] | FILE\n" +
                    "                 [Text] | [FILENAME]\n" +
                    "                 [Server]\n" +
                    "                 [Port No]\n" +
                    "                 SSL | SSL-CERT | TLS | TLS-CERT | NOSSL \n" +
                    "                 [User] | DEFAULT | NONE\n" +
                    "                 [Password] | DEFAULT | NONE\n" +
                    "                 [Error File] | NONE\n" +
                    "\n" +
                    "                 To add attachments, specify ATTACH:[FILENAME]\n" +
                    "                 ... within the specified file.\n" +
                    "\n" +
                    err.Message);
                // The error is written to the file only if args[9] was already processed;
                // otherwise the console is the only output.
                if (sErrorFile.Length > 0)
                {
                    StreamWriter swErrorFile = new StreamWriter(sErrorFile, true);
                    swErrorFile.WriteLine(err.Message);
                    swErrorFile.Close();
                }
                Environment.ExitCode = cERROR_PARAM;
                return;
            }

            // Attachments are added outside the parameter try, so a missing or unreadable file
            // only produces a warning and the mail is still sent without it.
            for (int i = 0; i < iCountAttch; i++)
            {
                try
                {
                    os_msg.Attachments.Add(new Attachment(sAttachments[i]));
                }
                catch (Exception err)
                {
                    Console.WriteLine("Warning: Cannot attach file " + sAttachments[i] + ". The file will be ignored. Error: " + err.Message);
                    if (sErrorFile.Length > 0)
                    {
                        StreamWriter swErrorFile = new StreamWriter(sErrorFile, true);
                        swErrorFile.WriteLine("Warning: Cannot attach file " + sAttachments[i] + ". The file will be ignored. Error: " + err.Message);
                        swErrorFile.Close();
                    }
                }
            }

            try
            {
                // Connect and Send
                Console.WriteLine("Connecting to host " + args[4]);
                // The port is parsed here, inside the send try, so a non-numeric port ends with
                // exit code 99 rather than 98.
                SmtpClient os_smtp = new SmtpClient(args[4], Convert.ToInt32(args[5])); // if ports defined incorrectly, Cannot connect to remote server
                if (args[6].ToLower() == "ssl")
                {
                    os_smtp.EnableSsl = true;                                         // SSL may not be supported by host
                    // Installs a process-wide callback on ServicePointManager that returns true
                    // for every server certificate, whatever the policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                        delegate (
                            object sender,
                            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                            System.Security.Cryptography.X509Certificates.X509Chain chain,
                            System.Net.Security.SslPolicyErrors sslPolicyErrors
                        ) {
                            return true;
                        }
                    );
                }
                else if (args[6].ToLower() == "ssl-cert")
                {
                    // No callback is set on this path, so the framework's normal certificate
                    // validation decides.
                    os_smtp.EnableSsl = true;
                }
                else if (args[6].ToLower() == "tls")
                {
                    // TLS is configured exactly like SSL, with EnableSsl set and the same callback
                    // that accepts every certificate.
                    os_smtp.EnableSsl = true;                                         // SSL may not be supported by host
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                        delegate (
                            object sender,
                            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                            System.Security.Cryptography.X509Certificates.X509Chain chain,
                            System.Net.Security.SslPolicyErrors sslPolicyErrors
                        ) {
                            return true;
                        }
                    );
                }
                else if (args[6].ToLower() == "tls-cert")
                {
                    os_smtp.EnableSsl = true;                                         // SSL may not be supported by host
                }
                else
                {
                    // Any unrecognised mode, including NOSSL, sends without encryption; the
                    // callback is still installed.
                    os_smtp.EnableSsl = false;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                        delegate (
                            object sender,
                            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                            System.Security.Cryptography.X509Certificates.X509Chain chain,
                            System.Net.Security.SslPolicyErrors sslPolicyErrors
                        ) {
                            return true;
                        }
                    );
                }

                // DEFAULT sends the credentials of the account running the process and NONE sends
                // none. Any other value is a user name paired with args[8] as the password;
                // args[8] is read only in that last case.
                if (args[7].ToLower() == "default")
                    os_smtp.UseDefaultCredentials = true;
                else if (args[7].ToLower() == "none")
                    os_smtp.UseDefaultCredentials = false;
                else
                {
                    os_smtp.UseDefaultCredentials = false;
                    os_smtp.Credentials = new NetworkCredential(args[7], args[8]);
                }


                Console.WriteLine("Sending mail message ...");
                os_smtp.Send(os_msg);
                Console.WriteLine("Message sent ...");
                Environment.ExitCode = cERROR_OK;

            } //try
            catch (Exception err)
            {
                string sError = err.Message;
                // When the failure wraps another exception, its message is appended so the log
                // shows both layers.
                if (err.InnerException != null)
                    sError = sError + " " + err.InnerException.Message;

                if (sErrorFile.Length > 0)
                {
                    StreamWriter swErrorFile = new StreamWriter(sErrorFile, true);
                    swErrorFile.WriteLine(sError);
                    swErrorFile.Close();
                }

                Console.WriteLine("Error: " + sError);
                // The exit code is the only result a caller gets; it is set through ExitCode so
                // Main still returns normally.
                Environment.ExitCode = cERROR_SEND;
            }
        }

    }
}
