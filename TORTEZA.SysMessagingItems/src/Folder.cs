namespace TORTEZA.SysMessagingItems
{
    /// <summary>
    /// A mailbox folder handed to the writers: its name, its path inside the mailbox (such as
    /// "\Inbox\Work") and its id.
    /// </summary>
    public class Folder
    {
        #region Members
        public string m_strFolderName;
        public string m_folderPath;
        public FolderID m_objFolderID;
        #endregion
    }

    /// <summary>
    /// Identifies a folder through the mailbox that holds it.
    /// </summary>
    public class FolderID
    {
        public MailboxID m_objMailboxId;
    }

    /// <summary>
    /// Identifies a mailbox by the reader that opened it.
    /// </summary>
    public class MailboxID
    {
        public string m_strReaderID;
    }
}
