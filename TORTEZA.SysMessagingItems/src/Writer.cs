using TORTEZA.SysMessagingItems;

namespace TORTEZA.Writer
{
    /// <summary>
    /// What a host hands a writer for one item.
    /// </summary>
    public class CreateParams
    {
        #region Members
        public GenericMessageItem objGenericMsgItem;
        public string DestinationFolderPath;
        public string DestinationFileNameWithoutExtension;
        /// <summary>
        /// Folder that takes the files whose full path would be too long.
        /// </summary>
        public string ShortFolderPath;
        public string TempStorageFolderPath;
        public DemoLimitationDetails demoLimitationDetails;
        #endregion
    }

    /// <summary>
    /// The trial limits: in a demo version the exported body is HTMLDEMOTEXT.
    /// </summary>
    public class DemoLimitationDetails
    {
        public string HTMLDEMOTEXT;
        public bool IS_DEMO_VERSION;
    }

    /// <summary>
    /// Describes an exported item in the writers' events.
    /// </summary>
    public class ItemInfo
    {
        public string FolderPath;
        public string ReaderID;
        public string Subject;
        public ItemType Type;
    }

    public enum ItemType
    {
        Eml
    }
}

namespace TORTEZA.Writer.SysWriterCommon
{
    /// <summary>
    /// What a host hands a writer when it creates one.
    /// </summary>
    public class CreateWriterParams
    {
        #region Members
        public string p_strPath;
        public Mode objMode;
        public long SizeLimit;
        public bool IsHtml;
        public WriterSubTypes objWriterSubTypes;
        #endregion
    }

    /// <summary>
    /// Create starts an output file anew; Append adds to an existing one.
    /// </summary>
    public enum Mode
    {
        Create,
        Append
    }

    /// <summary>
    /// The library a writer writes through; Chilkat is the default.
    /// </summary>
    public enum WriterSubTypes
    {
        Chilkat,
        Aspose
    }
}
