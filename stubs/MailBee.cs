// Stand-in for MailBee.NET, which no registry serves: only the members that MailToMSGConverter
// and Methods call, doing the work through MimeKit (messages) and MsgKit (MSG files). Not the
// vendor's library: LicenseKey is stored as given and no key is checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Stubs;

namespace MailBee.Outlook
{
    public class MsgConvert
    {
        public static string LicenseKey;

        public MailBee.Mime.MailMessage MsgToMailMessage(string p_strMsgPath)
        {
            MailBee.Mime.MailMessage objMessage = new MailBee.Mime.MailMessage();
            objMessage.Load(StubMime.LoadMsg(p_strMsgPath));
            return objMessage;
        }

        public void MailMessageToMsg(MailBee.Mime.MailMessage p_objMessage, string p_strMsgPath)
        {
            StubMime.SaveMsg(p_objMessage.ToMime(), p_strMsgPath);
        }
    }
}

namespace MailBee.Mime
{
    public class MailMessage
    {
        private MimeMessage m_objMessage = new MimeMessage();
        private string m_strPlainText;
        private string m_strHtmlText;
        /// <summary>
        /// Set once a body or the attachment list changes; the MIME body is then rebuilt.
        /// </summary>
        private bool m_bChanged;

        public MailMessage()
        {
            Attachments = new AttachmentCollection(this);
        }

        public AttachmentCollection Attachments { get; private set; }

        public HeaderList Headers
        {
            get { return m_objMessage.Headers; }
        }

        public DateTime DateSent
        {
            set { m_objMessage.Date = new DateTimeOffset(value); }
        }

        public string BodyPlainText
        {
            set { m_strPlainText = value; m_bChanged = true; }
        }

        public string BodyHtmlText
        {
            set { m_strHtmlText = value; m_bChanged = true; }
        }

        public void LoadMessage(string p_strEmlPath)
        {
            Load(MimeMessage.Load(p_strEmlPath));
        }

        internal void Load(MimeMessage p_objMessage)
        {
            m_objMessage = p_objMessage;
            m_strPlainText = p_objMessage.TextBody;
            m_strHtmlText = p_objMessage.HtmlBody;
            Attachments = new AttachmentCollection(this);
            foreach (MimeEntity objPart in p_objMessage.BodyParts.Where(p => p.IsAttachment || p is MessagePart))
                Attachments.m_lstAttachments.Add(new Attachment(objPart));
        }

        internal void Changed()
        {
            m_bChanged = true;
        }

        /// <summary>
        /// The message with its bodies and attachments as they stand now; inline parts that are
        /// no attachment are kept as related parts.
        /// </summary>
        internal MimeMessage ToMime()
        {
            if (!m_bChanged)
                return m_objMessage;
            BodyBuilder objBuilder = new BodyBuilder();
            objBuilder.TextBody = m_strPlainText;
            objBuilder.HtmlBody = m_strHtmlText;
            foreach (MimeEntity objPart in m_objMessage.BodyParts.Where(p => !(p is TextPart) && !p.IsAttachment && !(p is MessagePart)))
                objBuilder.LinkedResources.Add(objPart);
            foreach (Attachment objAttachment in Attachments.m_lstAttachments)
                objBuilder.Attachments.Add(objAttachment.m_objPart);
            m_objMessage.Body = objBuilder.ToMessageBody();
            return m_objMessage;
        }
    }

    public class AttachmentCollection
    {
        private MailMessage m_objOwner;
        internal List<Attachment> m_lstAttachments = new List<Attachment>();

        internal AttachmentCollection(MailMessage p_objOwner)
        {
            m_objOwner = p_objOwner;
        }

        public int Count
        {
            get { return m_lstAttachments.Count; }
        }

        public Attachment this[int p_iIndex]
        {
            get { return m_lstAttachments[p_iIndex]; }
        }

        public void Add(string p_strPath)
        {
            m_lstAttachments.Add(new Attachment(new MimeKit.AttachmentCollection().Add(Path.GetFileName(p_strPath), File.ReadAllBytes(p_strPath))));
            m_objOwner.Changed();
        }

        public void Remove(Attachment p_objAttachment)
        {
            m_lstAttachments.Remove(p_objAttachment);
            m_objOwner.Changed();
        }
    }

    public class Attachment
    {
        internal MimeEntity m_objPart;

        internal Attachment(MimeEntity p_objPart)
        {
            m_objPart = p_objPart;
        }

        /// <summary>
        /// True for an attached mail message.
        /// </summary>
        public bool IsMessageInside
        {
            get { return m_objPart is MessagePart; }
        }

        public string Filename
        {
            get { return m_objPart.ContentDisposition?.FileName ?? m_objPart.ContentType.Name ?? ""; }
        }

        /// <summary>
        /// Writes the attachment's content (an attached message as EML) to a file.
        /// </summary>
        public void Save(string p_strPath, bool p_bOverwrite)
        {
            using (FileStream objFile = new FileStream(p_strPath, p_bOverwrite ? FileMode.Create : FileMode.CreateNew))
            {
                if (m_objPart is MessagePart)
                    ((MessagePart)m_objPart).Message.WriteTo(objFile);
                else
                    ((MimePart)m_objPart).Content.DecodeTo(objFile);
            }
        }
    }
}
