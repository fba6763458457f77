using System;
using System.Collections;

namespace TORTEZA.SysMessagingItems
{
    /// <summary>
    /// Item classes of a mailbox.
    /// </summary>
    public enum IPMClassType
    {
        IPM_NOTE
    }

    /// <summary>
    /// Base of every item read from a mailbox. Attachments holds Attachment objects.
    /// </summary>
    public class GenericMessageItem
    {
        #region Members
        public IPMClassType m_objIPMClassType;
        public ArrayList Attachments = new ArrayList();
        #endregion
    }

    /// <summary>
    /// A mail item. m_strEMLFilePath names the item's EML file, when the reader wrote one.
    /// Recipient fields hold ';'-separated lists.
    /// </summary>
    public class Mail : GenericMessageItem
    {
        #region Members
        public string m_strEMLFilePath;
        public string To;
        public string CC;
        public string BCC;
        public string Subject;
        public string SenderEmailAddress;
        public string SenderName;
        public DateTime ReceivedDateTime;
        public DateTime SentOn;
        public string HTMLBody;
        public string Body;
        #endregion

        public Mail()
        {
            m_objIPMClassType = IPMClassType.IPM_NOTE;
        }
    }

    /// <summary>
    /// An attachment of an item. Hidden ones are parts the HTML body refers to by ContentID.
    /// </summary>
    public class Attachment
    {
        #region Members
        public string FileName;
        public byte[] AsArray;
        public bool Hidden;
        public string ContentID;
        public bool IsEmbeded;
        #endregion
    }
}
