/*
 * Holds process-wide values for the MSG writer: the shared logger, the MailBee licence string, the
 * output extension, file and folder names, XML attribute names, error texts, property-name keys
 * and item type names. It also holds a helper that caps a joined path's length. All fields are
 * static, so every converter instance shares them. The demo fields are overwritten by any
 * conversion whose parameters carry demo details.
 */
using System;
using log4net;
using TORTEZA.SysMessagingItems;

namespace MSGWriter
{
    internal class MessageClass
    {

        /// <summary>
        /// CompressFileNameLength below uses its own literals, 255 and 250, not this constant.
        /// </summary>
        internal const int LongFilePathLimit = 254;
        /// <summary>
        /// Starts as the Aspose route. NONE in the enum is zero.
        /// </summary>
        internal static WRITE_MSG_FROM m_objWrite_Msg_As = WRITE_MSG_FROM.WRITE_FROM_ASPOSE;
        /// <summary>
        /// Set by the converter from CreateParams.demoLimitationDetails when present, and kept for
        /// every later call in the process.
        /// </summary>
        internal static string DEMO_HTML_TEXT = "";
        internal static bool IsDemoVersion = false;
        /// <summary>
        /// Assigned to MailBee.Outlook.MsgConvert.LicenseKey in the converter constructor.
        /// </summary>
        internal static string RegKey = "YOUR-MAILBEE-LICENSE-KEY";
        internal static string IssueFilePath = null;
        internal static string IssueFileFolderName = "BRASATRO";
        /// <summary>
        /// Appended to every destination name the converter builds, so a change here changes the
        /// extension of all output and of the OriginalFileName reported in events.
        /// </summary>
        internal static string FileExtension = ".msg";
        internal static string TempEmlFolderName = "PrinoVexEmlFiles";
        internal static string CalendarPropertiesXmlFileName = "CalendarProperties.xml";
        internal static string ContactPropertiesXmlFileName = "ContactProperties.xml";
        internal static string TaskPropertiesXmlFileName = "TaskProperties.xml";
        internal static string JournalPropertiesXmlFileName = "JournalProperties.xml";
        internal static string StickyNotePropertiesXmlFileName = "StickyNoteProperties.xml";
        internal static string Attribute_Name = "Name";
        internal static string Attribute_DisplayName = "DisplayName";
        internal static string Attribute_ShowInPDF = "ShowInPDF";
        /// <summary>
        /// One logger shared by all classes here. Its output settings take effect once the
        /// converter constructor runs XmlConfigurator.Configure.
        /// </summary>
        internal static ILog ObjLogger = log4net.LogManager.GetLogger("");
        internal static string ErrMsg_HtmlFormat_Is_Null = "Html format is null.";
        internal static string ErrMsg_DestinationFolderPath_Is_Null = "DestinationFolderPath is null.";
        internal static string ErrMsg_DestFileName_Is_Null = "DestinationFileName is null.";
        internal static string ErrMsg_AppointmentObj_Is_Null = "AppointmentItem object is null.";
        internal static string ErrMsg_TempStoragePath_Is_Null = "Tempstorage path is null.";
        internal static string ErrMsg_ContactItemObj_Is_Null = "ContactItem object is null.";
        internal static string ErrMsg_GenericMsgClassObj_Is_Null = "Generic msg class object is null.";
        internal static string ErrMsg_UnableToSaveHtmlFormat_To_File = "Unable to save html format to file";
        internal static string ErrMsg_UnableToCreateEmlFolder = "Unable to create eml folder.";
        internal static string ErrMsg_UnableToCreateEmlFile = "Unable to create eml file.";
        internal static string ErrMsg_UnableToExportFile = "Unable to export file";
        internal static string ErrMsg_SourceFileDoesNotExists = "Source file does not exists";
        internal static string ErrMsg_CalendarToPDFObject_Is_Null = "Calendar to odf object is null.";
        internal static string ErrMsg_ContactToPDFObject_Is_Null = "Contact to pdf object is null.";
        internal static string ErrMsg_TaskToPDFObject_Is_Null = "Task to pdf object is null.";
        internal static string ErrMSG_JournalToPDFObject_Is_Null = "Journal to pdf object is null.";
        internal static string ErrMSG_StickyNoteToPDFObject_Is_Null = "Sticky note to pdf object is null.";
        internal static string ErrMsg_UnableToFindXMLFile = "Unable to find xml file";
        internal static string ErrMsg_FilePath_Is_Long = "FilePath is long. ShortFolderPath not specified.";
        internal static string ErrMsg_MailToPDFObject_Is_Null = "Mail to pdf object is null";
        internal static string ErrMsg_FoderObject_Is_Null = "Folder object is null.";
        internal static string ErrMsg_FolderPath_Is_Null = "Folder path is null.";
        internal static string ErrMsg_FolderCreation_Failed = "Error while creating folder";
        internal static string ErrMsg_Invalid_GenericItem = "Invalid generic Item.";
        internal static string ErrMsg_GenericItemObj_Is_Null = "Generic item object is null.";

        /// <summary>
        /// Declared const, unlike its neighbours, so its text is copied into the code that uses it.
        /// </summary>
        internal const string ErrMsg_MailToMSGConverterObject_Is_Null = "Mail to msg object is null.";

        /// <summary>
        /// Joins folder and name with a backslash. If the result exceeds 255 characters, it keeps
        /// the first 250 and appends the name's extension from its last dot. For example, a
        /// 260-character join with name "a.msg" becomes 250 characters plus ".msg", 254 in all. If
        /// the name has no dot, Substring(-1) throws. The error is logged and the untrimmed join is
        /// returned, as it is for any other exception after the join.
        /// </summary>
        public static string CompressFileNameLength(string p_strFilePath, string p_strFileName)
        {
            string strFilePath = null;
            string strFileName = null;
            try
            {
                strFilePath = p_strFilePath + "\\" + p_strFileName;
                if (strFilePath.Length > 255)
                {
                    strFileName = p_strFileName.Substring(p_strFileName.LastIndexOf("."));
                    strFilePath = strFilePath.Substring(0, 250);
                    strFilePath += strFileName;
                }
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MessageClass-> CompressFileNameLength():: Message: " + ex.Message);
                MessageClass.ObjLogger.Error("MessageClass-> CompressFileNameLength():: StackTrace: " + ex.StackTrace);
            }
            return strFilePath;
        }
        /// <summary>
        /// Selects which library writes the MSG. NONE is zero, so it is the default value of an
        /// unset field of this type.
        /// </summary>
        internal enum WRITE_MSG_FROM
        {
            NONE = 0,
            WRITE_FROM_ASPOSE = 1,
            WRITE_FROM_MAILB = 2,
        }
        /// <summary>
        /// Lowercase keys for item properties, except CustomProperties, which is a field name kept
        /// in its original case.
        /// </summary>
        internal static class PropertyNames
        {
            internal const string AppointmentType = "appoinmenttype";
            internal const string Attachments = "attachments";
            internal const string BusyStatus = "busystatus";
            internal const string Importance = "importance";
            internal const string IPMCLASS = "ipmclass";
            internal const string RecurrenceType = "recurrencetype";
            internal const string RTFScript = "rtfscript";
            internal const string RTFBody = "rtfbody";
            internal const string CustomProperties = "m_objCustomPropertiesHash";

            // Task Item Properties
            internal const string Priority = "priority";

            //Notes
            internal const string BodyFormat = "bodyformat";
            internal const string LogFlags = "logflags";

            //Task Break Up
            internal const string TaskMode = "taskmode";
            internal const string Color = "color";
            internal const string Left = "left";
            internal const string Top = "top";
            internal const string ActualWork = "actualwork";
            internal const string DelegationState = "delegationstate";
            internal const string FlagIcon = "flagicon";
            internal const string Flags = "flags";
            internal const string FlagStatus = "flagstatus";
            internal const string ObjectRecurrence = "objectrecurrence";
            internal const string Ownership = "ownership";
            internal const string Sensitivity = "sensitivity";
            internal const string TaskHistory = "taskhistory";
            internal const string TaskState = "taskstate";
            internal const string RecurrenceObject = "recurrenceobject";
        }
        /// <summary>
        /// Lowercase full type names of the item classes, one per item kind, mail included.
        /// </summary>
        internal static class IPMClassConstants
        {
            public const string Calendar = "torteza.sysmessagingitems.appointmentitem";
            public const string Contact = "torteza.sysmessagingitems.contactitem";
            public const string Task = "torteza.sysmessagingitems.taskitem";
            public const string Journal = "torteza.sysmessagingitems.journalitem";
            public const string StickyNote = "torteza.sysmessagingitems.noteitem";
            public const string Mail = "torteza.sysmessagingitems.mail";
        }
    }
}
