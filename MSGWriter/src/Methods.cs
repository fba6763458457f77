/*
 * Checks export parameters, shapes destination paths and writes EML files out as MSG files through
 * MailBee. The path helpers replace characters a file name cannot hold, move over-long paths into
 * a short folder and pick a free "name(n).ext" so no existing file is overwritten. Both conversion
 * methods load the EML into a MailBee MailMessage and finish in SaveAsMsg. CheckEmbededAttachment
 * first saves each attached message as a temporary EML file, attaches it by path and deletes those
 * files in its finally block. The conversion methods log failures through MessageClass.ObjLogger,
 * report them as false, and call OnWriteError, which raises eDriveFullInfo for a full disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TORTEZA.SysMessagingItems;

namespace MSGWriter
{
    /// <summary>
    /// The MailBee route of MailToMSGConverter and the path rules both routes share.
    /// </summary>
    internal class Methods
    {
        #region Events
        /// <summary>
        /// Raised when a write fails for a full disk and the caller's disk-full flag is set.
        /// </summary>
        internal delegate void ExportDriveFullInfo();
        /// <summary>
        /// Raised only from OnWriteError, and only when something has subscribed.
        /// </summary>
        internal event ExportDriveFullInfo eDriveFullInfo;
        #endregion

        #region Path Methods
        /// <summary>
        /// Checks folder, then file name, then item, and logs only the first one missing; an empty
        /// string counts as missing. True only when all three are present.
        /// </summary>
        internal bool ValidateParameters(string p_strDestinationFolderPath, string p_strDestinationFileName, GenericMessageItem p_objItem)
        {
            string strError = null;
            if (string.IsNullOrEmpty(p_strDestinationFolderPath))
                strError = MessageClass.ErrMsg_DestinationFolderPath_Is_Null;
            else if (string.IsNullOrEmpty(p_strDestinationFileName))
                strError = MessageClass.ErrMsg_DestFileName_Is_Null;
            else if (p_objItem == null)
                strError = MessageClass.ErrMsg_GenericItemObj_Is_Null;
            if (strError != null)
                MessageClass.ObjLogger.Error("Methods-> ValidateParameters():: " + strError);
            return strError == null;
        }

        /// <summary>
        /// Each character that Path.GetInvalidFileNameChars lists becomes '_', so the length stays
        /// the same; '/' is on that list on every platform, so "a/b" gives "a_b". A null name
        /// throws.
        /// </summary>
        internal string RemoveInvalidCharsFromFileName(string p_strFileName)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                p_strFileName = p_strFileName.Replace(c, '_');
            }
            return p_strFileName;
        }

        /// <summary>
        /// True only when the path is strictly longer than MessageClass.LongFilePathLimit; a null
        /// or empty path is never long.
        /// </summary>
        internal bool IsLongFilePath(string p_strFilePath)
        {
            return !string.IsNullOrEmpty(p_strFilePath) && p_strFilePath.Length > MessageClass.LongFilePathLimit;
        }

        /// <summary>
        /// A long path, or any path when forced, moves into the short folder under its own file
        /// name, cut to length when forced. A long path with no short folder stays as it is.
        /// </summary>
        internal string GetShortFilePathIfExceedsLongPath(string p_strShortFolderPath, string p_strFilePath, bool p_bForced, out bool p_bChanged)
        {
            p_bChanged = false;
            try
            {
                // Neither forced nor over the limit: the path comes back untouched and p_bChanged
                // stays false.
                if (!p_bForced && !IsLongFilePath(p_strFilePath))
                    return p_strFilePath;
                if (string.IsNullOrEmpty(p_strShortFolderPath))
                {
                    MessageClass.ObjLogger.Error("Methods-> GetShortFilePathIfExceedsLongPath():: " + MessageClass.ErrMsg_FilePath_Is_Long);
                    return p_strFilePath;
                }
                // Trailing backslashes are trimmed so the join does not double them: "D:\Short\"
                // with "C:\a\b\mail.msg" gives "D:\Short\mail.msg" when not forced.
                string strShortFolder = p_strShortFolderPath.TrimEnd('\\');
                string strFileName = Path.GetFileName(p_strFilePath);
                p_bChanged = true;
                // Only the file name is kept and its source folders are dropped, so files of the
                // same name from different folders map to the same short path.
                return p_bForced ? MessageClass.CompressFileNameLength(strShortFolder, strFileName) : strShortFolder + "\\" + strFileName;
            }
            catch (Exception ex)
            {
                MessageClass.ObjLogger.Error("Methods-> GetShortFilePathIfExceedsLongPath():: Message: " + ex.Message);
            }
            // Reached only after an exception, which yields the original path.
            return p_strFilePath;
        }

        /// <summary>
        /// The path itself when no file is there, else the first free "name(n).ext".
        /// </summary>
        internal string GetNewFilePathIfFileAlreadyExists(string p_strFilePath)
        {
            // Every candidate is built from the base without extension, not from the last
            // candidate. With "C:\out\a.msg" and "C:\out\a(1).msg" both present, the loop returns
            // "C:\out\a(2).msg". A path with no extension gets "(n)" at its end.
            string strExtension = Path.GetExtension(p_strFilePath);
            string strBase = p_strFilePath.Substring(0, p_strFilePath.Length - strExtension.Length);
            string strNewPath = p_strFilePath;
            for (int i = 1; File.Exists(strNewPath); i++)
            {
                strNewPath = strBase + "(" + i + ")" + strExtension;
            }
            return strNewPath;
        }
        #endregion

        #region Conversion Methods
        /// <summary>
        /// Writes the EML file as an MSG file under the first free name of p_strDestFilePath.
        /// </summary>
        internal bool ConvertEmlToMSG(string p_strEmlFilePath, ref string p_strDestFilePath, bool p_bDiskFullInfo)
        {
            try
            {
                if (!File.Exists(p_strEmlFilePath))
                {
                    MessageClass.ObjLogger.Error("Methods-> ConvertEmlToMSG():: " + MessageClass.ErrMsg_SourceFileDoesNotExists + " " + p_strEmlFilePath);
                    return false;
                }
                // The ref path is replaced before the load and the write, so after a failure the
                // caller still sees the name that was chosen.
                p_strDestFilePath = GetNewFilePathIfFileAlreadyExists(p_strDestFilePath);
                MailBee.Mime.MailMessage objMessage = new MailBee.Mime.MailMessage();
                objMessage.LoadMessage(p_strEmlFilePath);
                SaveAsMsg(objMessage, p_strDestFilePath);
                return true;
            }
            catch (Exception ex)
            {
                OnWriteError("ConvertEmlToMSG", ex, p_bDiskFullInfo);
            }
            return false;
        }

        /// <summary>
        /// False when the EML carries no attached message. Else the attached messages are saved
        /// as EML files in the temporary storage, attached from there, and the MSG is written.
        /// </summary>
        internal bool CheckEmbededAttachment(string p_strEmlFilePath, string p_strTempStoragePath, string p_strDestFilePath, bool p_bDiskFullInfo)
        {
            List<string> lstTempEmlFiles = new List<string>();
            try
            {
                MailBee.Mime.MailMessage objMessage = new MailBee.Mime.MailMessage();
                objMessage.LoadMessage(p_strEmlFilePath);
                // Attached messages are gathered first because the loop further down removes
                // entries from objMessage.Attachments, which would shift the indexes this loop
                // walks.
                List<MailBee.Mime.Attachment> lstEmbeded = new List<MailBee.Mime.Attachment>();
                for (int i = 0; i < objMessage.Attachments.Count; i++)
                {
                    if (objMessage.Attachments[i].IsMessageInside)
                        lstEmbeded.Add(objMessage.Attachments[i]);
                }
                // No attached message: nothing is written, and the finally block has no files to
                // delete.
                if (lstEmbeded.Count == 0)
                    return false;
                if (string.IsNullOrEmpty(p_strTempStoragePath))
                {
                    MessageClass.ObjLogger.Error("Methods-> CheckEmbededAttachment():: " + MessageClass.ErrMsg_TempStoragePath_Is_Null);
                    return false;
                }

                // The EML files go into a subfolder of the temporary storage; CreateDirectory does
                // nothing when that folder already exists.
                string strEmlFolder = p_strTempStoragePath.TrimEnd('\\') + "\\" + MessageClass.TempEmlFolderName;
                try
                {
                    Directory.CreateDirectory(strEmlFolder);
                }
                catch (Exception ex)
                {
                    MessageClass.ObjLogger.Error("Methods-> CheckEmbededAttachment():: " + MessageClass.ErrMsg_UnableToCreateEmlFolder + " " + ex.Message);
                    return false;
                }

                foreach (MailBee.Mime.Attachment objAttachment in lstEmbeded)
                {
                    string strName = Path.GetFileNameWithoutExtension(objAttachment.Filename);
                    // The name comes from the attachment's file name without its extension, or
                    // "message" when that is empty, with invalid characters made '_'. Two
                    // attachments named "notes.msg" become "notes.eml" and "notes(1).eml".
                    string strEmlFile = GetNewFilePathIfFileAlreadyExists(strEmlFolder + "\\" + RemoveInvalidCharsFromFileName(strName == "" ? "message" : strName) + ".eml");
                    try
                    {
                        objAttachment.Save(strEmlFile, true);
                        // A file is recorded only after a successful save, so the finally block
                        // deletes just the files this call wrote.
                        lstTempEmlFiles.Add(strEmlFile);
                    }
                    catch (Exception ex)
                    {
                        MessageClass.ObjLogger.Error("Methods-> CheckEmbededAttachment():: " + MessageClass.ErrMsg_UnableToCreateEmlFile + " " + ex.Message);
                        // Returning here still runs the finally block, which removes the EML files
                        // already saved; no MSG is written.
                        return false;
                    }
                    // The attached message is replaced by a file attachment of the saved EML,
                    // which stays on disk until the finally block runs after SaveAsMsg.
                    objMessage.Attachments.Remove(objAttachment);
                    objMessage.Attachments.Add(strEmlFile);
                }
                SaveAsMsg(objMessage, p_strDestFilePath);
                return true;
            }
            catch (Exception ex)
            {
                OnWriteError("CheckEmbededAttachment", ex, p_bDiskFullInfo);
            }
            finally
            {
                foreach (string strFile in lstTempEmlFiles)
                {
                    try
                    {
                        File.Delete(strFile);
                    }
                    catch (Exception ex)
                    {
                        MessageClass.ObjLogger.Error("Methods-> CheckEmbededAttachment():: " + ex.Message);
                    }
                }
            }
            return false;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Writes the message as MSG; in the demo version its body is the demo text.
        /// </summary>
        private void SaveAsMsg(MailBee.Mime.MailMessage p_objMessage, string p_strDestFilePath)
        {
            // In the demo version the plain body is dropped and the HTML body is replaced, so the
            // MSG carries only MessageClass.DEMO_HTML_TEXT; attachments are kept.
            if (MessageClass.IsDemoVersion)
            {
                p_objMessage.BodyPlainText = null;
                p_objMessage.BodyHtmlText = MessageClass.DEMO_HTML_TEXT;
            }
            new MailBee.Outlook.MsgConvert().MailMessageToMsg(p_objMessage, p_strDestFilePath);
        }

        /// <summary>
        /// Logs a failed export; a full disk raises eDriveFullInfo when the caller asked for it.
        /// </summary>
        private void OnWriteError(string p_strMethodName, Exception p_objException, bool p_bDiskFullInfo)
        {
            MessageClass.ObjLogger.Error("Methods-> " + p_strMethodName + "():: " + MessageClass.ErrMsg_UnableToExportFile + " " + p_objException.Message);
            // The low 16 bits of HResult hold the Win32 code: a full disk gives 0x80070070, and
            // 0x80070070 & 0xFFFF is 112. The event fires only for an IOException with code 39 or
            // 112 when p_bDiskFullInfo is set and someone has subscribed. The error is logged in
            // every case.
            int iError = p_objException.HResult & 0xFFFF;
            // ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL.
            if (p_objException is IOException && (iError == 39 || iError == 112) && p_bDiskFullInfo && eDriveFullInfo != null)
                eDriveFullInfo();
        }
        #endregion
    }
}
