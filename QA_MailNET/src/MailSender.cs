using System;
using System.Net.Mail;
using System.Collections;
using System.Net;

namespace QA_MailNET
{
    /// <summary>
    /// Collects the parts of one SMTP message and sends it. Recipient and attachment lists persist
    /// across sends until Reset clears them.
    /// </summary>
    public class MailSender
    {
        public MailSender()
        {
            SetDefault();
        }

        /// <summary>
        /// Restores the defaults and empties the recipient and attachment lists. Host, Login and
        /// Password keep their values.
        /// </summary>
        public void Reset()
        {
            SetDefault();
        }

        /// <summary>
        /// Subject of email
        /// </summary>
        private string subject;

        public string Subject
        {
            set { subject = value; }
            get { return this.subject; }
        }

        /// <summary>
        /// Body of email
        /// </summary>
        private string body;

        public string Body
        {
            set { body = value; }
            get { return this.body; }
        }

        /// <summary>
        /// Host smtp server
        /// </summary>
        private string host;

        public string Host
        {
            set { host = value; }
            get { return host; }
        }

        /// <summary>
        /// Login
        /// </summary>
        private string login;

        public string Login
        {
            set { login = value; }
            get { return this.login; }
        }

        /// <summary>
        /// Password
        /// </summary>
        private string password;

        public string Password
        {
            set { password = value; }
            get { return password; }
        }

        /// <summary>
        /// Email sender
        /// </summary>
        private string from;

        public string From
        {
            set { from = value; }
            get { return from; }
        }

        /// <summary>
        /// Email sender name
        /// </summary>
        private string fromName;

        public string FromName
        {
            set { fromName = value; }
            get { return fromName; }
        }

        /// <summary>
        /// Charset of email. UTF-8 is default.
        /// </summary>
        private string charSet;

        public string CharSet
        {
            set { charSet = value; }
            get { return charSet; }
        }

        /// <summary>
        /// Email addresses in recepient list.
        /// Use ';' for separation several emails.
        /// </summary>
        private ArrayList addresses = new ArrayList();

        /// <summary>
        /// Splits on ';' and skips empty pieces, so "a@x;;b@x;" adds two entries. Exact repeats are
        /// dropped, but the match is case-sensitive and spaces are kept. A null argument throws.
        /// </summary>
        public void AddAddress(string address)
        {
            foreach (string email in address.Split(';'))
            {
                if (!string.IsNullOrEmpty(email) && !addresses.Contains(email))
                {
                    addresses.Add(email);
                }
            }
        }

        /// <summary>
        /// Attached files.
        /// Use ';' for separation several files.
        /// </summary>
        private ArrayList attachments = new ArrayList();

        /// <summary>
        /// Same splitting and duplicate rules as AddAddress. Names are only stored here; a missing
        /// file fails later, when Message is read.
        /// </summary>
        public void AddAttachment(string fileName)
        {
            foreach (string name in fileName.Split(';'))
            {
                if (!string.IsNullOrEmpty(name) && !attachments.Contains(name))
                {
                    attachments.Add(name);
                }
            }
        }

        /// <summary>
        /// Is email is in html format.
        /// </summary>
        private bool isHTML;

        public bool IsHTML
        {
            set { isHTML = value; }
            get { return isHTML; }
        }

        /// <summary>
        /// Compose email message
        /// </summary>
        public MailMessage Message
        {
            // Each read builds a new MailMessage and opens every attachment again, so the caller
            // owns the result and should dispose it.
            get
            {
                MailMessage message = new MailMessage();
                message.Subject = this.Subject;
                // GetEncoding throws for an unknown charset name, and also for null, which the COM
                // caller can pass.
                message.BodyEncoding = System.Text.Encoding.GetEncoding(this.CharSet);
                // An empty or malformed From throws here, so the defaults alone never produce a
                // sendable message.
                message.From = new MailAddress(this.From, this.FromName);
                foreach (string address in addresses)
                {
                    // One malformed address throws and stops the whole message; no partial send
                    // happens.
                    message.To.Add(new MailAddress(address));
                }
                message.IsBodyHtml = this.IsHTML;
                message.Body = this.Body;
                foreach (string attachment in attachments)
                {
                    message.Attachments.Add(new Attachment(attachment));
                }
                return message;
            }
        }

        /// <summary>
        /// Send email via .NET SmtpClient.
        /// </summary>
        public void Send()
        {
            SmtpClient client = new SmtpClient();
            // Without this, the client could log in with the process's Windows identity when no
            // Login is given.
            client.UseDefaultCredentials = false;
            if (string.IsNullOrEmpty(Host))
            {
                throw new Exception("Host parameter is not defined");
            }
            client.Host = Host;
            // An empty Login sends without authentication, even when a Password is set.
            if (!string.IsNullOrEmpty(this.Login))
            {
                client.Credentials = new NetworkCredential(this.Login, this.Password);
            }
            // The message and the client are disposed, so attachment files and the connection
            // are closed even when the send throws.
            using (client)
            using (MailMessage message = Message)
            {
                client.Send(message);
            }
        }

        /// <summary>
        /// Set default parameters
        /// Clear addresses and attachments
        /// </summary>
        private void SetDefault()
        {
            addresses.Clear();
            attachments.Clear();
            IsHTML = true;
            From = "";
            FromName = "";
            Body = "";
            Subject = "";
            // The charset must be a name Encoding.GetEncoding accepts.
            CharSet = "utf-8";
        }
    }
}
