/*
 * Converts a stored mail item, backed by an EML file on disk, into an Outlook MSG file in a
 * destination folder, by one of two routes. The Aspose route loads the EML, replaces its To, Cc
 * and Bcc lists with the item's own fields and saves a Unicode MSG. The other route hands the EML
 * to the Methods helper: first an embedded-attachment conversion, then a plain one, then a second
 * try on a shortened path. Both routes build the target as folder plus cleaned name plus extension
 * and may shorten it through Methods, raising eOnLongPathToExport when that happens. On failure
 * the Aspose route either retries the save up to ten times (IO errors) or falls back to the
 * Methods route (other errors). Drive-full notices from Methods are passed on through
 * eDriveFullInfo.
 */
using System;
using System.IO;
using System.Collections;
using System.Web;

using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using MailExaminerCommon.Forward;

namespace MSGWriter
{
    public class MailToMSGConverter
    {
        public const string CLASS_NAME = "MailToMSGConverter";

        /// <summary>
        /// Raised, through objMethods_eDriveFullInfo, whenever the Methods helper raises its own
        /// drive-full event.
        /// </summary>
        public delegate void ExportDriveFullInfo();
        public event ExportDriveFullInfo eDriveFullInfo;

        /// <summary>
        /// Raised only after a save succeeds on a path that was shortened, with both the requested
        /// and the final path.
        /// </summary>
        public delegate void ExportFileNameChanged(ExportFileInfo p_objEptFileInfo);
        public event ExportFileNameChanged eOnLongPathToExport;

        /// <summary>
        /// Passed on to the Methods conversion calls. SaveMail and SaveMailUsingAspose set it from
        /// their caller's flag on every call.
        /// </summary>
        public bool m_diskFullInfo = true;
        
        /// <summary>
        /// Held while a free file name is picked and written, so two saves on this instance cannot
        /// choose the same name between the check and the write. Other instances have their own
        /// lock.
        /// </summary>
        object _LockExport = new object();

        Methods objMethods;

        /// <summary>
        /// Configures log4net, creates the helper and hooks its drive-full event, then sets the
        /// MailBee licence from MessageClass.RegKey. Any exception is logged and swallowed, so
        /// construction never fails even when the helper was not set up.
        /// </summary>
        public MailToMSGConverter()
        {
            try
            {
                log4net.Config.XmlConfigurator.Configure();
                objMethods = new Methods();
                objMethods.eDriveFullInfo += new Methods.ExportDriveFullInfo(objMethods_eDriveFullInfo);

                MailBee.Outlook.MsgConvert.LicenseKey = MessageClass.RegKey;
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->MailToMSGConverter :: ", ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + ex.StackTrace);
            }
        }

        void objMethods_eDriveFullInfo()
        {
            try
            {
                // With no subscriber the notice is dropped. A subscriber's exception is logged
                // here and does not reach the Methods code that raised the event.
                if (eDriveFullInfo != null)
                    eDriveFullInfo();
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->objMethods_eDriveFullInfo :: ", ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Entry point for the Aspose route. The out values are preset so a caller still gets null
        /// or false when an exception escapes. OriginalPath receives the requested path from before
        /// shortening or renaming.
        /// </summary>
        public bool SaveMailUsingAspose(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged, bool p_DiskFullInfo, out string OriginalPath)
        {
            bool success = false;
            FileNameChanged = false;
            m_diskFullInfo = p_DiskFullInfo;
            SavedFilePath = null;
            OriginalPath = null;
            try
            {
                success = convertMailToMSGUsingAspose(ObjParams, out SavedFilePath, out FileNameChanged, out OriginalPath);
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->SaveMailUsingAspose :: ", ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + ex.StackTrace);
            }
            return success;
        }

        /// <summary>
        /// Validates, cleans the name, builds and possibly shortens the path, then loads, edits and
        /// saves under _LockExport. Cleanup happens in the catch blocks and in finally.
        /// </summary>
        private bool convertMailToMSGUsingAspose(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged, out string OriginalPath)
        {
            bool Result = false;

            string DestinationFilePath = null;
            SavedFilePath = null;
            bool FileNameChangedTemp = false;
            FileNameChanged = false;
            Aspose.Email.Mail.MailMessage newMessage = null;
            OriginalPath = null;
            try
            {
                // On failed validation nothing is written and every out value stays null or false.
                if (!objMethods.ValidateParameters(ObjParams.DestinationFolderPath, ObjParams.DestinationFileNameWithoutExtension, ObjParams.objGenericMsgItem))
                {
                    return Result;
                }
                //Remove invalid characters and make a full destination path.
                ObjParams.DestinationFileNameWithoutExtension = objMethods.RemoveInvalidCharsFromFileName(ObjParams.DestinationFileNameWithoutExtension);

                // Copies the demo settings into static MessageClass fields. They therefore stay in
                // force for every later conversion in the process, not just this one.
                if (ObjParams.demoLimitationDetails != null)
                {
                    MessageClass.DEMO_HTML_TEXT = ObjParams.demoLimitationDetails.HTMLDEMOTEXT;
                    MessageClass.IsDemoVersion = ObjParams.demoLimitationDetails.IS_DEMO_VERSION;
                }

                // For example, folder "C:\Out\" and name "Report" give "C:\Out\Report.msg";
                // TrimEnd stops a doubled backslash.
                DestinationFilePath = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                // Taken before shortening, so the caller still learns the requested path when the
                // saved one differs.
                OriginalPath = DestinationFilePath;
                // Passes false here. convertMailToMSG's second attempt passes true to the same
                // call.
                DestinationFilePath = objMethods.GetShortFilePathIfExceedsLongPath(ObjParams.ShortFolderPath, DestinationFilePath, false, out FileNameChangedTemp);
                FileNameChanged = FileNameChangedTemp;

                lock (_LockExport)
                {
                    // Done inside the lock for the reason given at _LockExport. The returned path
                    // is the one actually saved and reported.
                    DestinationFilePath = objMethods.GetNewFilePathIfFileAlreadyExists(DestinationFilePath);

                    var eOpts = Aspose.Email.Mail.MailMessageLoadOptions.DefaultEml;
                    eOpts.FileCompatibilityMode = Aspose.Email.Mail.FileCompatibilityMode.OutlookValid;

                    // The item must be a Mail whose m_strEMLFilePath names the source EML.
                    newMessage = Aspose.Email.Mail.MailMessage.Load(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, eOpts);

                    //Sets To, CC , BCC properties
                    this.SetProperties(ref newMessage, ObjParams.objGenericMsgItem);

                    // Result turns true only after this save returns, which lets the catch blocks
                    // tell a failed save from a later failure.
                    newMessage.Save(DestinationFilePath, Aspose.Email.Mail.SaveOptions.DefaultMsgUnicode);

                    SavedFilePath = DestinationFilePath;
                    Result = true;
                    //Raise event


                    if (FileNameChangedTemp)
                    {
                        if (Result == true)
                        {
                            // The original name is rebuilt from the cleaned file name, so it
                            // matches OriginalPath. ChangedFileName is the final path after any
                            // uniqueness renaming.
                            ExportFileInfo objEptInfo = new ExportFileInfo();
                            objEptInfo.OriginalFileName = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                            objEptInfo.ChangedFileName = DestinationFilePath;
                            if (eOnLongPathToExport != null)
                                eOnLongPathToExport(objEptInfo);
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // A partial file that the failed save left is removed first, as below, so the retry
                // does not leave it beside its own output.
                if (!Result)
                {
                    // The message is disposed before the delete so its resources are released
                    // before the file is removed.
                    if (newMessage != null)
                    {
                        newMessage.Dispose();
                        newMessage = null;
                    }
                    if (File.Exists(DestinationFilePath))
                        File.Delete(DestinationFilePath);
                }
                // The retry reloads the EML with default options and does not call SetProperties,
                // so the recipients come from the EML itself. eOnLongPathToExport is not raised on
                // this path, and FileNameChanged and OriginalPath keep the values set above.
                Result = RetryIfIOError(DestinationFilePath, (Mail)ObjParams.objGenericMsgItem, out SavedFilePath);
                return Result;
            }
            catch (Exception ex)
            {
                // If the save had already succeeded, say the exception came from an event handler,
                // no fallback runs and true is returned below.
                if (!Result)
                {
                    try
                    {
                        if (newMessage != null)
                        {
                            newMessage.Dispose();
                            newMessage = null;
                        }
                        if (File.Exists(DestinationFilePath))
                        {
                            File.Delete(DestinationFilePath);
                        }
                        // Falls back with ObjParams whose name was already cleaned. That route
                        // rebuilds the path without the uniqueness step, overwrites
                        // FileNameChanged and leaves OriginalPath as set above.
                        Result = this.convertMailToMSG(ObjParams, out SavedFilePath, out FileNameChanged);
                        return Result;
                    }
                    catch (Exception ex1)
                    {
                        // If cleanup or the fallback throws, the error is logged and Result stays
                        // false.
                        MessageClass.ObjLogger.Error("MailToMSGConverter->convertMailToMSGUsingAspose :: ", ex1);
                        MessageClass.ObjLogger.Error("Stack Strace :: " + ex1.StackTrace);
                    }
                }
            }
            finally
            {
                // The catch blocks set newMessage to null after disposing it, so it is not
                // disposed a second time here.
                if (newMessage != null)
                {
                    newMessage.Dispose();
                }
            }
            return Result;
        }


        /// <summary>
        /// Loads the EML once, then makes up to ten save attempts with no delay between them. Each
        /// attempt runs under the lock, asks Methods for a free path starting from the last one
        /// returned, and stops at the first success. Each failed attempt is logged. Returns false
        /// with pPath "" if loading fails or all ten attempts fail.
        /// </summary>
        internal bool RetryIfIOError(string DestinationFilePath, Mail pGenericMsgItem, out string pPath)
        {
            bool saved = false;
            pPath = "";
            Aspose.Email.Mail.MailMessage newMessage = null;
            try
            {
                newMessage = Aspose.Email.Mail.MailMessage.Load(pGenericMsgItem.m_strEMLFilePath, Aspose.Email.Mail.MailMessageLoadOptions.DefaultEml);
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        lock (_LockExport)
                        {
                            DestinationFilePath = objMethods.GetNewFilePathIfFileAlreadyExists(DestinationFilePath);
                            newMessage.Save(DestinationFilePath, Aspose.Email.Mail.SaveOptions.DefaultMsgUnicode);
                            pPath = DestinationFilePath;
                            saved = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageClass.ObjLogger.Error("MailToMSGConverter->RetryIfIOError :: ", ex);
                        MessageClass.ObjLogger.Error(" StackTrace:: " + ex.StackTrace);
                    }
                }
                if (!saved)
                {
                    // Logs the last path tried.
                    MessageClass.ObjLogger.Error("*** Failed Export : Mail***** " + DestinationFilePath);
                }
            }
            catch (Exception ex1)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->RetryIfIOError :: ", ex1);
                MessageClass.ObjLogger.Error(" StackTrace:: " + ex1.StackTrace);
            }
            finally
            {
                if (newMessage != null)
                    newMessage.Dispose();
            }
            return saved;
        }

        /// <summary>
        /// Replaces the To, Cc and Bcc lists with the stored item's fields. Each list has its own
        /// try, so a bad address in one list does not stop the others, but it does leave that list
        /// partly filled, and is logged.
        /// </summary>
        private void SetProperties(ref Aspose.Email.Mail.MailMessage mailMsg, GenericMessageItem genericMessageItem)
        {
            string[] strDelimiter = { ";" };
            string[] strAddresses;
            try
            {
                try
                {


                    // Clearing discards the recipients parsed from the EML, so the output reflects
                    // only the item's fields.
                    mailMsg.To.Clear();
                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).To))
                    {
                        strAddresses = ((Mail)genericMessageItem).To.Split(strDelimiter, StringSplitOptions.RemoveEmptyEntries);

                        // Directory-style names contain commas, so such a field is split on commas
                        // instead, also without empty entries.
                        if (((Mail)genericMessageItem).To.Contains("CN=") && ((Mail)genericMessageItem).To.Contains(","))
                        {
                            strAddresses = ((Mail)genericMessageItem).To.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        }

                        foreach (string strAddress in strAddresses)
                        {
                            mailMsg.To.Add(new Aspose.Email.Mail.MailAddress(strAddress, true));
                        }
                    }
                    else
                    {
                        // An empty or null field adds one single-space entry through the string
                        // overload instead of leaving the list empty.
                        mailMsg.To.Add(" ");
                    }
                }
                catch (Exception exTO)
                {
                    MessageClass.ObjLogger.Error("MailToMSGConverter-> SetProperties  :: ", exTO);
                }

                try
                {
                    // Same rules as To, applied to the Cc list.
                    mailMsg.CC.Clear();
                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).CC))
                    {
                        strAddresses = ((Mail)genericMessageItem).CC.Split(strDelimiter, StringSplitOptions.RemoveEmptyEntries);

                        if (((Mail)genericMessageItem).CC.Contains("CN=") && ((Mail)genericMessageItem).CC.Contains(","))
                        {
                            strAddresses = ((Mail)genericMessageItem).CC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        }

                        foreach (string strAddress in strAddresses)
                        {
                            mailMsg.CC.Add(new Aspose.Email.Mail.MailAddress(strAddress, true));
                        }
                    }
                    else
                    {
                        mailMsg.CC.Add(" ");
                    }
                }
                catch (Exception exCC)
                {
                    MessageClass.ObjLogger.Error("MailToMSGConverter-> SetProperties  :: ", exCC);
                }

                try
                {
                    // Same rules as To, applied to the Bcc list.
                    mailMsg.Bcc.Clear();
                    if (!string.IsNullOrEmpty(((Mail)genericMessageItem).BCC))
                    {
                        strAddresses = ((Mail)genericMessageItem).BCC.Split(strDelimiter, StringSplitOptions.RemoveEmptyEntries);

                        if (((Mail)genericMessageItem).BCC.Contains("CN=") && ((Mail)genericMessageItem).BCC.Contains(","))
                        {
                            strAddresses = ((Mail)genericMessageItem).BCC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        }

                        foreach (string strAddress in strAddresses)
                        {
                            mailMsg.Bcc.Add(new Aspose.Email.Mail.MailAddress(strAddress, true));
                        }
                    }
                    else
                    {
                        mailMsg.Bcc.Add(" ");
                    }
                }
                catch (Exception exBCC)
                {
                    MessageClass.ObjLogger.Error("MailToMSGConverter-> SetProperties  :: ", exBCC);
                }



            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter-> SetProperties  :: ", ex);
                MessageClass.ObjLogger.Error("Stack Strace :: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Entry point for the Methods route. It records the disk-full flag and logs any exception
        /// that escapes. Setting ObjParams to null in finally clears only this method's parameter,
        /// not the caller's reference.
        /// </summary>
        public bool SaveMail(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged, bool p_DiskFullInfo)
        {
            bool success = false;
            SavedFilePath = null;
            FileNameChanged = false;
            m_diskFullInfo = p_DiskFullInfo;
            try
            {
                success = convertMailToMSG(ObjParams, out SavedFilePath, out FileNameChanged);
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->SaveMail :: ", ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + ex.StackTrace);
            }
            finally
            {

                ObjParams = null;
            }
            return success;
        }

        /// <summary>
        /// Reads a saved MSG back through MailBee, then sets the Received header to the item's
        /// ReceivedDateTime and DateSent to SentOn. It deletes the file and writes the edited
        /// message to the same path. The header text comes from Convert.ToString, so its format
        /// follows the current culture. Errors are logged, not thrown.
        /// </summary>
        private void ModifyMSGProperties(string SavedFilePath, CreateParams ObjParams)
        {
            MailBee.Mime.MailMessage objEmailMessage = new MailBee.Mime.MailMessage();
            Mail objMail = null;
            MailBee.Outlook.MsgConvert objConvert = new MailBee.Outlook.MsgConvert();
            try
            {
                objMail = (Mail)ObjParams.objGenericMsgItem;
                objEmailMessage = objConvert.MsgToMailMessage(SavedFilePath);

                objEmailMessage.Headers["Received"] = Convert.ToString(objMail.ReceivedDateTime);
                objEmailMessage.DateSent = objMail.SentOn;

                if (File.Exists(SavedFilePath))
                    File.Delete(SavedFilePath);
                objConvert.MailMessageToMsg(objEmailMessage, SavedFilePath);
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter-> == ModifyMSGProperties  :: ", ex);
                MessageClass.ObjLogger.Error(" StackTrace:: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Tries the embedded-attachment conversion, then the plain conversion. If both fail on a
        /// long path and a short folder is known, it shortens the path and tries both again.
        /// SavedFilePath is set to the last path attempted even when Result is false.
        /// </summary>
        private bool convertMailToMSG(CreateParams ObjParams, out string SavedFilePath, out bool FileNameChanged)
        {
            bool Result = false;

            string DestinationFilePath = null;
            SavedFilePath = null;
            bool FileNameChangedTemp = false;
            FileNameChanged = false;
            try
            {
                if (!objMethods.ValidateParameters(ObjParams.DestinationFolderPath, ObjParams.DestinationFileNameWithoutExtension, ObjParams.objGenericMsgItem))
                {
                    return Result;
                }
                //Remove invalid characters and make a full destination path.
                ObjParams.DestinationFileNameWithoutExtension = objMethods.RemoveInvalidCharsFromFileName(ObjParams.DestinationFileNameWithoutExtension);

                if (ObjParams.demoLimitationDetails != null)
                {
                    MessageClass.DEMO_HTML_TEXT = ObjParams.demoLimitationDetails.HTMLDEMOTEXT;
                    MessageClass.IsDemoVersion = ObjParams.demoLimitationDetails.IS_DEMO_VERSION;
                }

                DestinationFilePath = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                DestinationFilePath = objMethods.GetShortFilePathIfExceedsLongPath(ObjParams.ShortFolderPath, DestinationFilePath, false, out FileNameChangedTemp);
                FileNameChanged = FileNameChangedTemp;
                // A true result means that path already produced the file, so the plain conversion
                // below is skipped.
                Result = objMethods.CheckEmbededAttachment(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, ObjParams.TempStorageFolderPath, DestinationFilePath, m_diskFullInfo);
                if (!Result)
                {
                    // Passed by ref, so Methods may replace the path. The event and SavedFilePath
                    // then report the replaced one.
                    Result = objMethods.ConvertEmlToMSG(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath, ref DestinationFilePath, m_diskFullInfo);
                }
                if (!Result)
                {
                    // A second attempt happens only when the path is still long and
                    // ShortFolderPath is given; otherwise Result stays false.
                    if (objMethods.IsLongFilePath(DestinationFilePath) && !string.IsNullOrEmpty(ObjParams.ShortFolderPath))
                    {
                        // Overwrites the flag from the first shortening, so the event below
                        // depends on this latest call.
                        DestinationFilePath = objMethods.GetShortFilePathIfExceedsLongPath(ObjParams.ShortFolderPath, DestinationFilePath, true, out FileNameChangedTemp);
                        FileNameChanged = FileNameChangedTemp;
                        Result = objMethods.CheckEmbededAttachment(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath,
                                                                   ObjParams.TempStorageFolderPath, DestinationFilePath, m_diskFullInfo);
                        if (!Result)
                        {
                            Result = objMethods.ConvertEmlToMSG(((Mail)ObjParams.objGenericMsgItem).m_strEMLFilePath,
                                                                ref DestinationFilePath, m_diskFullInfo);
                        }
                    }
                }

                // Check whether the long path is transformed for short path 
                if (FileNameChangedTemp)
                {
                    if (Result == true)
                    {
                        ExportFileInfo objEptInfo = new ExportFileInfo();
                        // Rebuilt from the cleaned name, so it is the requested path before any
                        // shortening.
                        objEptInfo.OriginalFileName = ObjParams.DestinationFolderPath.TrimEnd('\\') + "\\" + ObjParams.DestinationFileNameWithoutExtension + MessageClass.FileExtension;
                        objEptInfo.ChangedFileName = DestinationFilePath;
                        if (eOnLongPathToExport != null)
                            eOnLongPathToExport(objEptInfo);
                    }
                }



                SavedFilePath = DestinationFilePath;
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("MailToMSGConverter->convertMailToMSG :: ", ex);
                MessageClass.ObjLogger.Error("Stack Strace :: " + ex.StackTrace);
            }
            finally
            {

                // Clearing these locals has no effect outside this method.
                ObjParams = null;
                DestinationFilePath = null;

            }
            return Result;
        }


    }
}
