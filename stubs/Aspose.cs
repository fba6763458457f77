// Stand-in for Aspose.Email, which is not used here (paid licence): only the members that
// MboxWriterExecution and MailToMSGConverter call, doing the work through MimeKit (messages,
// mboxrd records) and MsgKit (MSG files). Not the vendor's library.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Stubs;

namespace Aspose.Email.Mail
{
    public class MailMessage : IDisposable
    {
        internal MimeMessage m_objMessage;

        private MailMessage(MimeMessage p_objMessage)
        {
            m_objMessage = p_objMessage;
            To = new MailAddressCollection(p_objMessage.To);
            CC = new MailAddressCollection(p_objMessage.Cc);
            Bcc = new MailAddressCollection(p_objMessage.Bcc);
        }

        public MailAddressCollection To { get; private set; }
        public MailAddressCollection CC { get; private set; }
        public MailAddressCollection Bcc { get; private set; }

        public static MailMessage Load(string p_strPath)
        {
            return Load(p_strPath, MailMessageLoadOptions.DefaultEml);
        }

        public static MailMessage Load(string p_strPath, MailMessageLoadOptions p_objOptions)
        {
            return new MailMessage(MimeMessage.Load(p_strPath));
        }

        /// <summary>
        /// Writes the message as an Outlook MSG file.
        /// </summary>
        public void Save(string p_strPath, SaveOptions p_objOptions)
        {
            StubMime.SaveMsg(m_objMessage, p_strPath);
        }

        public void Dispose()
        {
            m_objMessage.Dispose();
        }
    }

    public class MailMessageLoadOptions
    {
        public FileCompatibilityMode FileCompatibilityMode;

        public static MailMessageLoadOptions DefaultEml
        {
            get { return new MailMessageLoadOptions(); }
        }
    }

    public enum FileCompatibilityMode
    {
        None,
        OutlookValid
    }

    public class SaveOptions
    {
        public static SaveOptions DefaultMsgUnicode
        {
            get { return new SaveOptions(); }
        }
    }

    public class MailAddress
    {
        internal MailboxAddress m_objMailbox;

        /// <summary>
        /// With p_bIgnoreSmtpCheck, a value that is no SMTP address (a "CN=" name) stands as it
        /// is; without it such a value throws.
        /// </summary>
        public MailAddress(string p_strAddress, bool p_bIgnoreSmtpCheck)
        {
            m_objMailbox = p_bIgnoreSmtpCheck ? StubMime.ToMailbox(null, p_strAddress) : MailboxAddress.Parse(p_strAddress);
        }
    }

    public class MailAddressCollection
    {
        private InternetAddressList m_objList;

        internal MailAddressCollection(InternetAddressList p_objList)
        {
            m_objList = p_objList;
        }

        public void Clear()
        {
            m_objList.Clear();
        }

        public void Add(MailAddress p_objAddress)
        {
            m_objList.Add(p_objAddress.m_objMailbox);
        }

        public void Add(string p_strAddresses)
        {
            StubMime.AddList(m_objList, p_strAddresses);
        }
    }
}

namespace Aspose.Email.Formats.Mbox
{
    /// <summary>
    /// Writes mboxrd records into a stream that stays the caller's.
    /// </summary>
    public class MboxrdStorageWriter : IDisposable
    {
        private Stream m_objStream;
        private bool m_bCloseStream;

        public MboxrdStorageWriter(Stream p_objStream, bool p_bCloseStream)
        {
            m_objStream = p_objStream;
            m_bCloseStream = p_bCloseStream;
        }

        /// <summary>
        /// A "From " line with the sender and date, the message with each line matching
        /// "&gt;*From " quoted by one more '&gt;', then a blank line.
        /// </summary>
        public void WriteMessage(Aspose.Email.Mail.MailMessage p_objMessage)
        {
            MimeMessage objMessage = p_objMessage.m_objMessage;
            MailboxAddress objSender = objMessage.From.Mailboxes.FirstOrDefault();
            StringBuilder sbRecord = new StringBuilder("From ");
            sbRecord.Append(objSender == null || objSender.Address.Length == 0 ? "MAILER-DAEMON" : objSender.Address).Append(' ');
            sbRecord.Append(objMessage.Date.DateTime.ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture)).Append("\r\n");

            string strText = StubMime.ToText(objMessage, false);
            if (strText.EndsWith("\r\n"))
                strText = strText.Substring(0, strText.Length - 2);
            foreach (string strLine in strText.Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                sbRecord.Append(Regex.IsMatch(strLine, "^>*From ") ? ">" : "").Append(strLine).Append("\r\n");
            }
            sbRecord.Append("\r\n");

            byte[] arrRecord = Encoding.UTF8.GetBytes(sbRecord.ToString());
            m_objStream.Write(arrRecord, 0, arrRecord.Length);
            m_objStream.Flush();
        }

        public void Dispose()
        {
            if (m_bCloseStream)
                m_objStream.Dispose();
        }
    }
}
