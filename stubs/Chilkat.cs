// Stand-in for Chilkat's Email class, which no registry serves: only the members that
// MboxWriterExecution calls, doing the work through MimeKit. Not the vendor's library.
using System;
using System.IO;
using System.Linq;
using MimeKit;
using MimeKit.Utils;
using Stubs;

namespace Chilkat
{
    public class Email : IDisposable
    {
        private MimeMessage m_objMessage = new MimeMessage();
        /// <summary>
        /// Bodies, attachments and related parts of a message built here; null once a message
        /// is loaded, whose own parts are kept.
        /// </summary>
        private BodyBuilder m_objBuilder = new BodyBuilder();

        public void LoadEml(string p_strPath)
        {
            m_objMessage = MimeMessage.Load(p_strPath);
            m_objBuilder = null;
        }

        public string Subject
        {
            get { return m_objMessage.Subject; }
            set { m_objMessage.Subject = value; }
        }

        public string From
        {
            set { SetFrom(null, value); }
        }

        public string FromAddress
        {
            get { return Sender == null ? "" : Sender.Address; }
            set { SetFrom(Sender == null ? null : Sender.Name, value); }
        }

        public string FromName
        {
            set { SetFrom(value, FromAddress); }
        }

        public DateTime EmailDate
        {
            set { m_objMessage.Date = new DateTimeOffset(value); }
        }

        public DateTime LocalDate
        {
            get { return m_objMessage.Date.LocalDateTime; }
            set { m_objMessage.Date = new DateTimeOffset(value); }
        }

        /// <summary>
        /// The plain-text body ("" when there is none).
        /// </summary>
        public string Body
        {
            get { return (m_objBuilder != null ? m_objBuilder.TextBody : m_objMessage.TextBody) ?? ""; }
            set
            {
                if (m_objBuilder != null)
                    m_objBuilder.TextBody = value;
                else
                    SetPartText(false, value);
            }
        }

        public bool HasHtmlBody()
        {
            return GetHtmlBody() != null;
        }

        public string GetHtmlBody()
        {
            return m_objBuilder != null ? m_objBuilder.HtmlBody : m_objMessage.HtmlBody;
        }

        public void SetHtmlBody(string p_strHtml)
        {
            // On a loaded message that has no HTML part, this stub changes nothing, whereas
            // Chilkat's SetHtmlBody gives the email an HTML body.
            if (m_objBuilder != null)
                m_objBuilder.HtmlBody = p_strHtml;
            else
                SetPartText(true, p_strHtml);
        }

        public void AddTo(string p_strName, string p_strAddress)
        {
            m_objMessage.To.Add(StubMime.ToMailbox(p_strName, p_strAddress));
        }

        public void AddCC(string p_strName, string p_strAddress)
        {
            m_objMessage.Cc.Add(StubMime.ToMailbox(p_strName, p_strAddress));
        }

        public void AddBcc(string p_strName, string p_strAddress)
        {
            m_objMessage.Bcc.Add(StubMime.ToMailbox(p_strName, p_strAddress));
        }

        public void AddMultipleTo(string p_strAddresses)
        {
            StubMime.AddList(m_objMessage.To, p_strAddresses);
        }

        public void AddMultipleCC(string p_strAddresses)
        {
            StubMime.AddList(m_objMessage.Cc, p_strAddresses);
        }

        public void AddMultipleBcc(string p_strAddresses)
        {
            StubMime.AddList(m_objMessage.Bcc, p_strAddresses);
        }

        public int NumBcc
        {
            get { return m_objMessage.Bcc.Count; }
        }

        public string GetBcc(int p_iIndex)
        {
            return m_objMessage.Bcc[p_iIndex].ToString();
        }

        public void AddFileAttachment(string p_strPath)
        {
            // After LoadEml the builder is null, so this throws in this stub, whereas Chilkat's
            // AddFileAttachment adds the file to the loaded email; AddRelatedData behaves the same
            // way here.
            m_objBuilder.Attachments.Add(Path.GetFileName(p_strPath), File.ReadAllBytes(p_strPath));
        }

        /// <summary>
        /// Adds a related part and returns its content id, which an HTML body refers to as
        /// "cid:" + id.
        /// </summary>
        public string AddRelatedData(string p_strFileName, byte[] p_arrData)
        {
            MimeEntity objPart = m_objBuilder.LinkedResources.Add(Path.GetFileName(p_strFileName), p_arrData);
            objPart.ContentId = MimeUtils.GenerateMessageId();
            return objPart.ContentId;
        }

        public string AddRelatedFile(string p_strPath)
        {
            return AddRelatedData(p_strPath, File.ReadAllBytes(p_strPath));
        }

        /// <summary>
        /// The message's MIME text; Bcc recipients are left out.
        /// </summary>
        public string GetMime()
        {
            return StubMime.ToText(Build(), true);
        }

        public void SaveEml(string p_strPath)
        {
            Build().WriteTo(p_strPath);
        }

        public void Dispose()
        {
            m_objMessage.Dispose();
        }

        private MailboxAddress Sender
        {
            get { return m_objMessage.From.Mailboxes.FirstOrDefault(); }
        }

        private void SetFrom(string p_strName, string p_strAddress)
        {
            m_objMessage.From.Clear();
            m_objMessage.From.Add(StubMime.ToMailbox(p_strName, p_strAddress ?? ""));
        }

        /// <summary>
        /// Sets the text of a loaded message's HTML or plain body part, when it has one.
        /// </summary>
        private void SetPartText(bool p_bHtml, string p_strText)
        {
            TextPart objPart = m_objMessage.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment && (p_bHtml ? p.IsHtml : p.IsPlain));
            if (objPart != null)
                objPart.Text = p_strText;
        }

        private MimeMessage Build()
        {
            if (m_objBuilder != null)
                m_objMessage.Body = m_objBuilder.ToMessageBody();
            return m_objMessage;
        }
    }
}
