/*
 * Exposes a COM-callable mail sender whose single Send call copies its arguments onto a new
 * MailSender, passes the ';'-separated recipient and attachment lists through, and sends. Each
 * call builds its own MailSender, so nothing carries over between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace QA_MailNET
{
    /// <summary>
    /// Dispatch-only, so late-bound COM clients reach Send through its dispatch ID.
    /// </summary>
    [Guid("FBF7ED30-D8DD-475A-AD58-983EDF00D411"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Mail
    {
        [DispId(1)]
        void Send(
            string host,
            string login,
            string password,
            string subject,
            string body,
            string from,
            string fromName,
            string to,
            string charset,
            string attachments,
            bool isHTML);
    }

    /// <summary>
    /// With no class interface, COM sees only the _Mail members, and the ProgId lets clients create
    /// the object by name.
    /// </summary>
    [Guid("7F244626-A707-4E44-8E45-40BAFD552E33"),
        ClassInterface(ClassInterfaceType.None),
        ProgId("QA_MailNET.MailSender")]
    public class Mail : _Mail
    {
        public void Send(
            string host,
            string login,
            string password,
            string subject,
            string body,
            string from,
            string fromName,
            string to,
            string charset,
            string attachments,
            bool isHTML)
        {
            // sender object
            MailSender m = new MailSender();

            // parameters init
            m.Subject = subject;
            m.Body = body;

            // connection parameters
            m.Host = host;
            // An empty login means no credentials are set, and the password is then ignored.
            m.Login = login;
            m.Password = password;

            // format params
            m.IsHTML = isHTML;
            // The charset must be a name Encoding.GetEncoding accepts, or building the message
            // throws during Send.
            m.CharSet = charset;

            // from params
            m.From = from;
            m.FromName = fromName;

            // to params
            // use ';' for separate several emails
            m.AddAddress(to);

            // add attachments
            // use ';' for separate several files
            m.AddAttachment(attachments);

            // send email
            m.Send();
        }
    }
}
