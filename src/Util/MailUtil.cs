/*
 * Wraps SmtpClient. The constructor stores the server and parses the port, and Send builds one
 * MailMessage per call with From, To, optional CC, subject and body, then sends it synchronously.
 * Credentials and SSL are switched on together, only when both account and password are non-empty.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace com.evmetra.mongopro.Util
{
    /// <summary>
    /// Email send util.
    /// </summary>
    public class MailUtil
    {
        private int _smtpPort;
        private string _smtpServer = string.Empty;

        /// <summary>
        /// Instance mail send utilities.
        /// </summary>
        /// <param name="smtpServer">The SMTP server's address.</param>
        /// <param name="smtpPort">SMTP port.</param>
        public MailUtil(string smtpServer, string smtpPort)
        {
            _smtpServer = smtpServer;
            // TryParse leaves _smtpPort at 0 when the text is empty or not a number, for example
            // when the port setting is missing.
            int.TryParse(smtpPort, out _smtpPort);
        }

        /// <summary>
        /// Mail send.
        /// </summary>
        /// <param name="senderAddress">Send email address.</param>
        /// <param name="senderName">Send email name.</param>
        /// <param name="addresseeCollection">Email Receive collection.</param>
        /// <param name="subject">Mail title.</param>
        /// <param name="content">mail content.</param>
        /// <param name="smtpAccount">Smtp account.</param>
        /// <param name="smtpPassword">Smtp password.</param>
        /// <param name="duplicateCollection">CC collection.</param>
        /// <param name="isHtml">Is html mode format.</param>
        public void Send(string senderAddress, string senderName, List<string> addresseeCollection, string subject, string content, string smtpAccount = null, string smtpPassword = null, List<string> duplicateCollection = null, bool isHtml = true)
        {
            // Sender and recipient list are checked before any SMTP object is created; an empty
            // recipient list passes this check.
            if (string.IsNullOrEmpty(senderAddress))
                throw new ArgumentNullException("senderAddress");
            if (addresseeCollection == null)
                throw new ArgumentNullException("addresseeCollection");
            try
            {
                SmtpClient smtpClient = new SmtpClient(_smtpServer, _smtpPort);
                // Supplying only one of account or password sends unauthenticated and without SSL.
                if (!string.IsNullOrEmpty(smtpAccount) && !string.IsNullOrEmpty(smtpPassword))
                {
                    smtpClient.Credentials = new NetworkCredential(smtpAccount, smtpPassword);
                    smtpClient.EnableSsl = true;
                }
                MailMessage message = new MailMessage();
                message.From = new MailAddress(senderAddress, senderName);
                foreach (string s in addresseeCollection)
                {
                    // MailAddressCollection.Add parses each string and throws on a malformed
                    // address, and that exception reaches the caller.
                    message.To.Add(s);
                }
                if (duplicateCollection != null)
                {
                    foreach (string s in duplicateCollection)
                    {
                        message.CC.Add(s);
                    }
                }
                message.Subject = subject;
                message.Body = content;
                message.IsBodyHtml = isHtml;
                // Both objects are disposed whether Send returns or throws.
                using (smtpClient)
                using (message)
                {
                    smtpClient.Send(message);
                }
            }
            catch
            {
                // The bare throw keeps the original stack trace; the handlers catch the exception
                // and report failure.
                throw;
            }
        }
    }
}
