/*
 * Exports mail items into mbox files, one file per mail folder, under the destination folder given
 * at construction. AddFolder and AddItem turn a folder's path and name into a directory and a
 * ".mbox" file name, and shorten them when the path grows long. AddItem then opens or reuses the
 * shared stream pair oMBoxFile/oSW, which m_strMboxFilePath ties to one file at a time; Release
 * closes that pair. For each IPM_NOTE item, addEMLFromMIME rebuilds the message with Chilkat from
 * the item's fields and saves it as an EML file. addEMLFromPath, or addEMLFromPath_AspEmail when
 * the Aspose subtype was chosen, reloads that file and appends one record to the open stream.
 * temp_eml_set carries across calls whether that EML file was a temporary one that AddItem must
 * delete.
 */
using Microsoft.Win32.SafeHandles;
using Logger;
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Chilkat;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer.SysWriterCommon;
using Aspose.Email.Formats.Mbox;


namespace TORTEZA.MboxWriter
{
    /// <summary> 
    /// 
    /// Executable Class - this class is responsible for exporting the selected messages to the MBox format. It
    /// also creates the MBox folder structure and all the child folders inside it.
    /// 
    /// </summary> 

    internal class MboxWriterExecution : MboxWriter
    {
        #region Members
        /// <summary>
        /// Class name
        /// </summary>
        private const string CLASS_NAME = "SysFolderHierarchyView";

        /// <summary>
        /// m_DestinationFolder
        /// </summary>
        private string m_DestinationFolder;

        /// <summary>
        /// m_Size
        /// </summary>
        private long m_Size;

        /// <summary>
        /// m_IsHTML
        /// </summary>
        private bool m_IsHTML;

        /// <summary>
        /// Stream to the mbox file
        /// </summary>
        internal FileStream oMBoxFile;
        /// <summary>
        /// Wraps oMBoxFile. The writers encode each record to UTF-8 first because
        /// BinaryWriter.Write(byte[]) puts the raw bytes into the stream with no length prefix, as
        /// an mbox text file needs.
        /// </summary>
        internal BinaryWriter oSW;
        /// <summary>
        /// Path of the mbox file that oMBoxFile and oSW are open on
        /// </summary>
        private string m_strMboxFilePath;
        /// <summary>
        /// Created in the constructor before anything can fail, so the constructor's own catch can
        /// log. Most methods here log exceptions through it and return a default value instead of
        /// throwing.
        /// </summary>
        private ExceptionLogger m_LogFileObj;
        private Hashtable m_CreatedFolders;
        /// <summary>
        /// Made once per instance in the constructor and returned unchanged by GetWriterID.
        /// </summary>
        private Guid m_guid;
        /// <summary>
        /// Read only by the single-argument createMboxFile: Create makes or empties the file,
        /// Append adds to its end. The two-argument overload ignores it and always appends.
        /// </summary>
        private Mode m_Mode;
        //Changes for Aspose.Email
        private bool aspose_set = false;
        /// <summary>
        /// Set by addEMLFromMIME only when it saved the rebuilt message to a generated temporary
        /// path. AddItem writes that file, deletes it and clears the flag, so the flag does not
        /// carry over to the next item.
        /// </summary>
        private bool temp_eml_set = false;
        #endregion

        #region Constructor + Destructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="p_objCreateParam"></param>
        public MboxWriterExecution(CreateWriterParams p_objCreateParam)
        {
            m_DestinationFolder = String.Empty;
            // The logger and folder table are created outside the try so that they exist even when
            // reading the parameters throws.
            m_LogFileObj = new ExceptionLogger(CLASS_NAME);
            m_CreatedFolders = new Hashtable();
            // A null parameter object makes the first read throw. The error is logged, and the
            // writer keeps an empty destination, a zero size limit, the default Mode value and an
            // empty GUID; aspose_set stays false.
            try
            {
                // p_strPath becomes the root for every directory, mbox file, temporary EML file
                // and Attach folder this writer creates.
                m_DestinationFolder = p_objCreateParam.p_strPath;
                m_Mode = p_objCreateParam.objMode;
                m_Size = p_objCreateParam.SizeLimit;
                m_IsHTML = p_objCreateParam.IsHtml;
                m_guid = Guid.NewGuid();
                // Only the Aspose subtype switches AddItem to addEMLFromPath_AspEmail; every other
                // subtype writes through the Chilkat path.
                if (p_objCreateParam.objWriterSubTypes == WriterSubTypes.Aspose)
                {
                    aspose_set = true;//Changes for Aspose.Email
                }
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "MboxWriter (constructor)", ex.Message);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// createMboxFile
        /// </summary>
        /// <param name="p_FilePath"></param>
        private void createMboxFile(String p_FilePath)
        {
            // A stream still open belongs to another file: it is closed before this one opens.
            Release();
            m_strMboxFilePath = p_FilePath;
            try
            {
                // Create truncates an existing file. Append requires write-only access. If m_Mode
                // is neither, no stream is opened.
                if (m_Mode == Mode.Create)
                {
                    // FileMode.Create with no access argument opens for read and write, creating
                    // the file or emptying an existing one.
                    oMBoxFile = new FileStream(p_FilePath, FileMode.Create);
                }
                if (m_Mode == Mode.Append)
                {
                    oMBoxFile = new FileStream(p_FilePath, FileMode.Append, FileAccess.Write);
                }
                oSW = new BinaryWriter(oMBoxFile);
            }
            catch (Exception ex)
            {
                try
                {
                    // Drive-full is recognised only by this text in the exception message, so the
                    // check depends on the exact message wording. Any other failure tries the
                    // long-path open below.
                    if (ex.Message.Contains("There is not enough space on the disk"))
                    {
                        RaiseOnExportDriveFull();
                    }
                    else
                    {
                        // The \\?\ prefix is the Win32 extended-length form, which lets CreateFile
                        // accept paths longer than MAX_PATH. It only works with an absolute path.
                        String mboxFilePath = "\\\\?\\" + p_FilePath;
                        // CreateAlways creates the file or truncates an existing one. Share mode
                        // None keeps other handles off the file while this writer holds it.
                        SafeFileHandle safeFileHandle = FilePathCreation.CreateFile(mboxFilePath,
                                                                             FilePathCreation.EFileAccess.GenericWrite,
                                                                             FilePathCreation.EFileShare.None,
                                                                             IntPtr.Zero,
                                                                             FilePathCreation.ECreationDisposition.CreateAlways,
                                                                             0,
                                                                             IntPtr.Zero);

                        Marshal.GetLastWin32Error();
                        // With an invalid handle only the log entry is made and oSW is left unset,
                        // so later writes on it fail inside the callers' catch blocks.
                        if (safeFileHandle.IsInvalid)
                        {
                            m_LogFileObj.LogError(CLASS_NAME, "createMboxFile", "File handle is invalid.");
                        }
                        else
                        {
                            // Both modes wrap the handle the same way. Because the handle was
                            // opened with CreateAlways, the file starts empty here whichever mode
                            // is set.
                            if (m_Mode == Mode.Create)
                            {
                                oMBoxFile = new FileStream(safeFileHandle, FileAccess.Write);
                            }
                            if (m_Mode == Mode.Append)
                            {
                                oMBoxFile = new FileStream(safeFileHandle, FileAccess.Write);
                            }
                            oSW = new BinaryWriter(oMBoxFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    m_LogFileObj.LogError(CLASS_NAME, "createMboxFile", e.Message);
                }
            }
        }

        #endregion


        /// <summary>
        /// Method to add a Folder
        /// </summary>
        /// <param name="p_objFolder">Folder to be added</param>
        /// <returns>boolean</returns>
        public override bool AddFolder(TORTEZA.SysMessagingItems.Folder p_objFolder)
        {
            // Prepares a folder's directory only: it computes the mbox file name but opens no
            // stream. It returns true for any non-null folder, even when directory creation failed
            // and was only logged.
            bool status = false;
            string strMboxFileName = string.Empty;
            string folderPath = string.Empty;
            try
            {
                if (p_objFolder != null)
                {
                    // Example: destination D:\Out and folder path \Inbox\Sub give
                    // D:\Out\Inbox\Sub. The leading backslashes are trimmed so the joined path has
                    // no doubled separator. The folder path is used as is, without the per-segment
                    // cleaning that AddItem applies.
                    if (p_objFolder.m_folderPath != null)
                        folderPath = m_DestinationFolder + Path.DirectorySeparatorChar + p_objFolder.m_folderPath.TrimStart(new char[] { '\\' });
                    else
                        folderPath = m_DestinationFolder;

                    // The cleaned name is written back to the folder object, so AddItem and later
                    // calls see it; cleaning it a second time gives the same result. An empty name
                    // becomes LongPathMailStore.
                    if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        p_objFolder.m_strFolderName = RemoveInvalidCharsFromFileName(p_objFolder.m_strFolderName);
                    else
                        p_objFolder.m_strFolderName = "LongPathMailStore";

                    // Paths over 258 characters are shortened only when the name is also over 64
                    // characters. A 70-character name becomes its first 20 characters plus
                    // LongPathFile (32 characters), and the folder moves to
                    // <destination>\LongPathMailsFolder\<that name>. A long path with a short name
                    // is kept.
                    if (folderPath.Length > 258)
                    {
                        if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        {
                            if (p_objFolder.m_strFolderName.Length > 64)
                            {
                                p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, 20) + "LongPathFile";
                                folderPath = m_DestinationFolder + "\\" + "LongPathMailsFolder" + "\\" + p_objFolder.m_strFolderName;
                            }
                        }
                        else
                        {
                            folderPath = m_DestinationFolder + "\\" + "LongPathMailsFolder" + "\\" + "LongPathMailStore";
                        }
                    }
                    try
                    {
                        // CreateDirectory also creates every missing parent. Failures here are
                        // logged and do not stop the method.
                        if (!Directory.Exists(folderPath))
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a full drive the drive-full event is raised, and the error is still
                        // logged.
                        if (ex.Message.Contains("There is not enough space on the disk"))
                        {
                            RaiseOnExportDriveFull();
                        }
                        m_LogFileObj.LogError(CLASS_NAME, "AddFolder", ex.Message);
                    }


                    // Covers short paths with long names, which the block above left alone: a
                    // 100-character name is cut to 20 characters plus LongPathFile. Names already
                    // shortened above are 32 characters long and pass unchanged.
                    if (p_objFolder.m_strFolderName.Length > 64)
                        p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, 20) + "LongPathFile";

                    // Gives <folder>\<name>.mbox. TrimEnd drops a trailing backslash so the
                    // separator is not doubled.
                    strMboxFileName = folderPath.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName + ".mbox";

                    status = true;
                }
                else
                {
                    status = false;
                }
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "AddFolder", ex.Message);
            }
            return status;
        }

        /// <summary>
        /// This function does the real work of converting the items to the MBox format 
        /// </summary>
        /// <param name="p_objFolder">p_objFolder: The folder whose messages are to be exported</param>
        /// <param name="p_objCreateParamsItem">p_objCreateParamsItem: The list of items that are to be exported</param>
        /// <returns>Boolean</returns>
        public override bool AddFolderItems(TORTEZA.SysMessagingItems.Folder p_objFolder, TORTEZA.Writer.CreateParams[] p_objCreateParamsItem)
        {
            bool status = false;
            try
            {
                // Create mbox file. One file per folder
                if (p_objFolder != null)
                {
                    string strMboxFileName;
                    // The file AddItem writes: <destination>\<folder path>\<folder name>.mbox. Only
                    // the status of the last item is returned. An empty item array returns false.
                    strMboxFileName = (m_DestinationFolder + "\\" + RemoveInvalidChar(p_objFolder.m_folderPath)).TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName + ".mbox";
                    // When the file does not exist, it is opened with the m_Mode rules. AddItem
                    // then computes its path again, finds the file, and keeps this stream when the
                    // two paths are the same string.
                    if (!File.Exists(strMboxFileName))
                    {
                        createMboxFile(strMboxFileName);

                    }
                }
                // Each item goes through AddItem, which works out the folder's path again and
                // opens or reuses the stream itself. A null array throws here; the error is logged
                // and false is returned.
                foreach (TORTEZA.Writer.CreateParams oCreateParams in p_objCreateParamsItem)
                {
                    status = AddItem(p_objFolder, oCreateParams);
                }
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "AddFolderItems", ex.Message);
            }
            return status;
        }


        /// <summary>
        /// Checks the existance if the folder with the same name already exists in the path specified.
        /// If so, it will rename the folder name with adding count at the end.
        /// </summary>
        /// <param name="p_dirPath">Directory Path</param>
        /// <returns>Directory Path with folder name</returns>
        private static string CheckExistance(string p_dirPath)
        {
            // Returns the path unchanged when no directory or file has it. Otherwise it appends
            // the smallest (n) not yet taken by the same kind of entry: with C:\A and C:\A(1) both
            // directories, it returns C:\A(2). A file is checked only against other files, and a
            // directory only against directories.
            string newFolderPath = p_dirPath;
            short indexer = 0;
            if (!Directory.Exists(newFolderPath))
            {
                if (File.Exists(newFolderPath))
                {
                    while (File.Exists(newFolderPath + "(" + (++indexer) + ")"))
                        ;
                    newFolderPath = newFolderPath + "(" + indexer + ")";
                }
            }
            else
            {
                while (Directory.Exists(newFolderPath + "(" + (++indexer) + ")"))
                    ;
                newFolderPath = newFolderPath + "(" + indexer + ")";
            }
            return newFolderPath;
        }


        /// <summary>
        /// Writes a single item to the mbox file of its folder
        /// </summary>
        /// <returns></returns>
        public override bool AddItem(TORTEZA.SysMessagingItems.Folder p_objFolder, TORTEZA.Writer.CreateParams p_objItems)
        {
            bool status = false;
            Mail objMail = null;
            // itemInfo carries the folder path, reader ID and subject to the export success or
            // failure events raised below.
            TORTEZA.Writer.ItemInfo itemInfo = new TORTEZA.Writer.ItemInfo();
            TORTEZA.SysMessagingItems.GenericMessageItem objGenericMsgItem = p_objItems.objGenericMsgItem;
            string strMboxFileName = string.Empty;
            try
            {
                if (p_objFolder != null)
                {

                    // RemoveInvalidChar cleans every segment of the folder path, so \Inbox\Q?A
                    // becomes Inbox\Q_A, giving D:\Out\Inbox\Q_A. This path, not the one AddFolder
                    // built, decides where the item's mbox file goes.
                    string destinationFolder = m_DestinationFolder + "\\" + RemoveInvalidChar(p_objFolder.m_folderPath).TrimStart(new char[] { '\\' });

                    if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        p_objFolder.m_strFolderName = RemoveInvalidCharsFromFileName(p_objFolder.m_strFolderName);
                    else
                        p_objFolder.m_strFolderName = "LongPathMailStore";

                    // Over 248 characters, the folder name is cut to at most 20 characters
                    // (Math.Min keeps shorter names whole) and the directory becomes
                    // <destination>\CDTPL\<name>. The cut name stays on the folder object, so
                    // later items of the same folder go to the same file.
                    if (destinationFolder.Length > 248)
                    {
                        if (!string.IsNullOrEmpty(p_objFolder.m_strFolderName))
                        {
                            p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, Math.Min(20, p_objFolder.m_strFolderName.Length));
                            destinationFolder = m_DestinationFolder + "\\" + "CDTPL" + "\\" + p_objFolder.m_strFolderName;
                        }
                        else
                        {
                            destinationFolder = m_DestinationFolder + "\\" + "CDTPL" + "\\" + "LongPathMailStore";
                        }
                    }
                    try
                    {
                        // A failed CreateDirectory is only logged. The open below then fails on
                        // the missing directory and logs again.
                        if (!Directory.Exists(destinationFolder))
                        {
                            Directory.CreateDirectory(destinationFolder);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_LogFileObj.LogError(CLASS_NAME, "AddItem", ex.Message);
                    }
                    // Only a path of 248 characters or less can still carry a name over 64
                    // characters here, since the long-path branch cut the name to 20.
                    if (p_objFolder.m_strFolderName.Length > 64)
                        p_objFolder.m_strFolderName = p_objFolder.m_strFolderName.Substring(0, 20) + "LongPathFile";

                    strMboxFileName = destinationFolder.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar + p_objFolder.m_strFolderName + ".mbox";
                    // A new file goes through the Create/Append open. For an existing file, the
                    // stream already open on it is reused if there is one; otherwise the file is
                    // opened for append.
                    if (!File.Exists(strMboxFileName))
                    {
                        createMboxFile(strMboxFileName);
                    }
                    else {
                        createMboxFile(strMboxFileName, true);
                    }
                }

                // A null folder skipped the block above and throws here, so the item returns false
                // through the catch without raising an event.
                itemInfo.FolderPath = p_objFolder.m_folderPath;
                itemInfo.ReaderID = p_objFolder.m_objFolderID.m_objMailboxId.m_strReaderID.ToString();
                // A null item, or any class other than IPM_NOTE, leaves status false and raises
                // neither event.
                if (objGenericMsgItem != null)
                {
                    IPMClassType ipmType = objGenericMsgItem.m_objIPMClassType;
                    if (ipmType == IPMClassType.IPM_NOTE)
                    {
                        objMail = (Mail)objGenericMsgItem;
                        if (!string.IsNullOrEmpty(objMail.m_strEMLFilePath))
                        {
                            // With an EML path, addEMLFromMIME first rebuilds the message from the
                            // item's fields and saves it over that path. It is then reloaded and
                            // written to the mbox, through Aspose when aspose_set. The item
                            // succeeds only when both steps do.
                            status = addEMLFromMIME(objMail);
                            // The write runs before && is applied, so it happens even when the
                            // rebuild returned false. With the rebuild false and the write true,
                            // the record is in the mbox but the item counts as failed.
                            status = (aspose_set ? addEMLFromPath_AspEmail(objMail.m_strEMLFilePath) : addEMLFromPath(objMail.m_strEMLFilePath,objMail)) && status;
                        }
                        else
                        {
                            // Without an EML path, addEMLFromMIME saves the rebuilt message to a
                            // new path under the destination folder and sets temp_eml_set; it is
                            // written to the mbox the same way, then that temporary file is
                            // deleted.
                            status = addEMLFromMIME(objMail);
                            // When addEMLFromMIME threw before choosing a path, the flag stays
                            // false and nothing is written, so the item is reported as failed.
                            if (temp_eml_set)
                            {
                                status = (aspose_set ? addEMLFromPath_AspEmail(objMail.m_strEMLFilePath) : addEMLFromPath(objMail.m_strEMLFilePath, objMail)) && status;
                                // The path is reset to null so the next call on the same Mail
                                // object gets a new temporary file. The flag is cleared so the
                                // next item is not taken for a temporary one.
                                File.Delete(objMail.m_strEMLFilePath);
                                objMail.m_strEMLFilePath = null;
                                temp_eml_set = false;
                            }
                        }
                        itemInfo.Subject = objMail.Subject;
                        itemInfo.Type = TORTEZA.Writer.ItemType.Eml;
                        //logging exporting success in ExportLog.txt file in verbose mode
                        if (status)
                            RaiseOnExportSuccess(itemInfo);
                        else
                            RaiseOnExportFailure(itemInfo);
                    }
                }
                // The return inside try still runs the finally block, so the flush happens on both
                // success and failure.
                return status;
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "AddItem", ex.Message);
                return false;
            }
            finally
            {
                // Flushing after every item, including failed ones, pushes buffered bytes into the
                // file. BinaryWriter.Flush also flushes oMBoxFile, which covers bytes the Aspose
                // writer put straight into the stream.
                if (oSW != null)
                {
                    oSW.Flush();
                }

            }
        }

        public static string RemoveInvalidChar(string strString)
        {
            // Splits on backslashes, drops empty segments, replaces each file-name-invalid
            // character in a segment with _, and joins the segments with single backslashes:
            // \Inbox\\a:b\ gives Inbox\a_b. A null input throws inside the try and the exception
            // is swallowed, so an empty string is returned.
            string validPath = "";
            try
            {
                string[] arrFileName = strString.Split(new char[] { '\\' });
                for (int i = 0; i < arrFileName.Length; i++)
                {
                    if (!string.IsNullOrEmpty(arrFileName[i]))
                    {
                        foreach (char c in Path.GetInvalidFileNameChars())
                        {
                            arrFileName[i] = arrFileName[i].Replace(c, '_');
                        }
                        validPath = validPath + "\\" + arrFileName[i];
                    }
                }

                return validPath.TrimStart(new char[] { '\\' });
            }
            catch (Exception e)
            {

            }
            return validPath.TrimStart(new char[] { '\\' });
        }

        private string replaceInvalidCharsAndSpaces(string strString)
        {
            // Replaces /, *, ?, double quote, <, >, | and spaces with _, so a b/c? becomes a_b_c_;
            // backslashes and colons are kept. A null input throws on Contains and yields null
            // after logging.
            try
            {
                if (strString.Contains("/"))
                    strString = strString.Replace("/", "_");
                if (strString.Contains("//"))
                    strString = strString.Replace("//", "_");
                if (strString.Contains("*"))
                    strString = strString.Replace("*", "_");
                if (strString.Contains("?"))
                    strString = strString.Replace("?", "_");
                if (strString.Contains("\""))
                    strString = strString.Replace("\"", "_");
                if (strString.Contains("<"))
                    strString = strString.Replace("<", "_");
                if (strString.Contains(">"))
                    strString = strString.Replace(">", "_");
                if (strString.Contains("|"))
                    strString = strString.Replace("|", "_");
                if (strString.Contains(" "))
                    strString = strString.Replace(" ", "_");
                return strString;
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "replaceInvalidCharsAndSpaces()", ex.Message + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// A stream already open on this file is kept; one open on another file is closed. A new
        /// stream, always in append mode, is opened only when none is open.
        /// </summary>
        private void createMboxFile(String p_FilePath, bool p_AlreadyExistFlag)
        {
            // The comparison is an exact, case-sensitive string match, so the same file spelled
            // differently is closed and reopened.
            if (p_FilePath != m_strMboxFilePath)
                Release();
            m_strMboxFilePath = p_FilePath;
            try
            {
                // After Release both fields are null and a fresh pair is opened. When the stream
                // for this file is still open, both are kept and the new record lands after the
                // previous one.
                if (oMBoxFile == null)
                    oMBoxFile = new FileStream(p_FilePath, FileMode.Append, FileAccess.Write);
                if (oSW == null)
                    oSW = new BinaryWriter(oMBoxFile);
            }
            catch (Exception ex)
            {
                // A failed open is only logged. oSW may stay null, and the caller's write then
                // fails inside its own catch.
                m_LogFileObj.LogError(CLASS_NAME, "createMboxFile", ex.Message + ex.StackTrace);
            }
        }

        public bool addEMLFromPath(string sEMLPath)
        {
            // Loads an EML file with Chilkat and appends it as one mbox record: a From line built
            // from the loaded sender and local date, the MIME text with body lines starting From
            // shifted by a space, and a blank line. Unlike the overload below, it keeps the sender
            // found in the file and adds no Bcc header.
            Email oEmail = null;
            String mime = "";      //content
            string sFinalEML = null;
            try
            {
                oEmail = new Email();
                // Load the EML file into a new Email object.
                try
                {
                    // A failed load is retried once. A second failure goes to the outer catch,
                    // which logs it and returns false.
                    oEmail.LoadEml(sEMLPath);
                }
                catch (Exception ex)
                {
                    oEmail.LoadEml(sEMLPath);
                }

                StringBuilder sFromLine = new StringBuilder("From ");
                formatSenderEmailAddress(oEmail.FromAddress);
                // Example: sender a@x and a local date of Tuesday, March 5, 14:03:09 give From a@x
                // Tue Mar 5 14:03:09 followed by the year. DayOfWeek gives the English enum name,
                // while the month name comes from the current culture. The day is not zero-padded,
                // and TimeOfDay shows fractional seconds when there are any.
                sFromLine = sFromLine.Append(oEmail.FromAddress).Append(" ").Append(oEmail.LocalDate.DayOfWeek.ToString().Substring(0, 3)).Append(" ");
                sFromLine = sFromLine.Append(oEmail.LocalDate.ToString("MMMM").Substring(0, 3)).Append(" ").Append(oEmail.LocalDate.Day).Append(" ").Append(oEmail.LocalDate.TimeOfDay).
                    Append(" ").Append(oEmail.LocalDate.Year);

                try
                {
                    if (oEmail.HasHtmlBody())
                    {
                        // Replacing \nFrom with \n From means no body line starts with From, which
                        // an mbox reader would take for the start of the next message; lower-case
                        // from lines are shifted too. Only the HTML body is changed when one
                        // exists, so the plain-text part is left as loaded.
                        string pHtmlBody = oEmail.GetHtmlBody().Replace("\nFrom", "\n From").Replace("\nfrom", "\n from");
                        oEmail.SetHtmlBody(pHtmlBody);
                    }
                    else
                    {
                        oEmail.Body = oEmail.Body.Replace("\nFrom", "\n From").Replace("\nfrom", "\n from");
                    }
                    try
                    {
                        // GetMime serialises the whole message, headers and parts, into the text
                        // that goes into the record.
                        mime = oEmail.GetMime();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // When GetMime fails, the EML file is copied line by line under the
                            // From line instead, and the method returns false.
                            WriteBinary(sEMLPath, sFromLine);
                            // The raw copy still adds a record to the mbox, but the item is
                            // reported as failed.
                            return false;
                        }
                        catch (Exception e)
                        {
                            m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while escaping is only logged; mime then keeps whatever value it
                    // had, possibly empty.
                    m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", ex.Message);
                }
                try
                {
                    // Dropping one trailing CRLF makes each record written here end with exactly
                    // CRLF CRLF, one blank line before the next From line. An empty mime makes
                    // Substring throw, and the catch below falls back to the raw copy.
                    if (mime.Substring(mime.Length - 2, 2) == "\r\n")
                    {
                        mime = mime.Substring(0, mime.Length - 2);
                    }

                    sFinalEML = sFromLine.ToString() + "\r\n" + mime + "\r\n\r\n";
                    oSW.Write(System.Text.Encoding.UTF8.GetBytes(sFinalEML));
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A full drive only raises the drive-full event and writes nothing more.
                        // Any other error writes the raw copy with WriteBinary. Both cases return
                        // false.
                        if (ex.Message.Contains("There is not enough space on the disk"))
                        {
                            RaiseOnExportDriveFull();
                        }
                        else
                        {
                            WriteBinary(sEMLPath, sFromLine);
                        }
                    }
                    catch (Exception e)
                    {
                        m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", e.Message);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", ex.Message);
                return false;
            }
            finally
            {
                if (oEmail != null)
                {
                    oEmail = null;
                }
                mime = null;
                sFinalEML = null;
            }

            // Reached only when the record was written to the mbox.
            return true;
        }

        /// <summary>
        /// The variant AddItem uses: the sender in the loaded file is replaced by the item's
        /// sender, and a Bcc header from the item is placed before the MIME text. The rest of the
        /// record follows the single-argument version.
        /// </summary>
        public bool addEMLFromPath(string sEMLPath, Mail p_mailObject)
        {
            Email oEmail = null;
            String mime = "";      //content
            string sFinalEML = null;
            try
            {
                oEmail = new Email();
                // Load the EML file into a new Email object.
                try
                {
                    oEmail.LoadEml(sEMLPath);
                }
                catch (Exception ex)
                {
                    oEmail.LoadEml(sEMLPath);
                }

                StringBuilder sFromLine = new StringBuilder("From ");

                // Overwrite the sender values in the EML file with the item's values
                if (!string.IsNullOrEmpty(p_mailObject.SenderEmailAddress) && !string.IsNullOrEmpty(p_mailObject.SenderName))
                {
                    string emailAddress = this.formatSenderEmailAddress(p_mailObject.SenderEmailAddress);
                    oEmail.From = emailAddress;
                    oEmail.FromAddress = emailAddress;
                    oEmail.FromName = p_mailObject.SenderName;

                }
                else if (!string.IsNullOrEmpty(p_mailObject.SenderEmailAddress))
                {
                    string emailAddress = this.formatSenderEmailAddress(p_mailObject.SenderEmailAddress);
                    oEmail.From = emailAddress;
                    oEmail.FromAddress = emailAddress;
                    oEmail.FromName = emailAddress;

                }
                else if (!string.IsNullOrEmpty(p_mailObject.SenderName))
                {
                    oEmail.From = p_mailObject.SenderName;
                    oEmail.FromAddress = p_mailObject.SenderName;
                    oEmail.FromName = p_mailObject.SenderName;
                }
                else
                {
                    string emailAddress = this.formatSenderEmailAddress(p_mailObject.SenderEmailAddress);
                    oEmail.From = emailAddress;
                    oEmail.FromAddress = emailAddress;
                    oEmail.FromName = emailAddress;
                }

                // Should FromAddress read back empty, the placeholder address keeps the sender
                // field of the From line filled.
                if (string.IsNullOrEmpty(oEmail.FromAddress))
                {
                    sFromLine = sFromLine.Append("???@???.com").Append(" ").Append(oEmail.LocalDate.DayOfWeek.ToString().Substring(0, 3)).Append(" ");
                }
                else
                {
                    sFromLine = sFromLine.Append(oEmail.FromAddress).Append(" ").Append(oEmail.LocalDate.DayOfWeek.ToString().Substring(0, 3)).Append(" ");
                }
                // Same date format as the single-argument version, read from the loaded message's
                // LocalDate, which addEMLFromMIME set to the received time.
                sFromLine = sFromLine.Append(oEmail.LocalDate.ToString("MMMM").Substring(0, 3)).Append(" ").Append(oEmail.LocalDate.Day).Append(" ").Append(oEmail.LocalDate.TimeOfDay).
                        Append(" ").Append(oEmail.LocalDate.Year);

                try
                {
                    if (oEmail.HasHtmlBody())
                    {
                        string pHtmlBody = oEmail.GetHtmlBody().Replace("\nFrom", "\n From").Replace("\nfrom", "\n from");
                        oEmail.SetHtmlBody(pHtmlBody);
                    }
                    else
                    {
                        oEmail.Body = oEmail.Body.Replace("\nFrom", "\n From").Replace("\nfrom", "\n from");
                    }
                    try
                    {
                        mime = oEmail.GetMime();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            WriteBinary(sEMLPath, sFromLine);
                            return false;
                        }
                        catch (Exception e)
                        {
                            m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", ex.Message);
                }

                try
                {
                    if (mime.Substring(mime.Length - 2, 2) == "\r\n")
                    {
                        mime = mime.Substring(0, mime.Length - 2);
                    }

                    // Insert the Bcc header when the item has Bcc recipients.
                    string bccAddress = string.Empty;
                    // Example: an item with BCC b@y gives the From line, then Bcc: b@y, then the
                    // MIME headers, so the Bcc line becomes the first header of the stored
                    // message.
                    if (!string.IsNullOrEmpty(p_mailObject.BCC))
                    {
                        bccAddress = "Bcc: " + p_mailObject.BCC;
                        sFinalEML = sFromLine.ToString() + "\r\n" + bccAddress + "\r\n" + mime + "\r\n\r\n";
                    }
                    else
                    {
                        sFinalEML = sFromLine.ToString() + "\r\n" + mime + "\r\n\r\n";
                    }

                    oSW.Write(System.Text.Encoding.UTF8.GetBytes(sFinalEML));
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (ex.Message.Contains("There is not enough space on the disk"))
                        {
                            RaiseOnExportDriveFull();
                        }
                        else
                        {
                            WriteBinary(sEMLPath, sFromLine);
                        }
                    }
                    catch (Exception e)
                    {
                        m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", e.Message);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", ex.Message);
                return false;
            }
            finally
            {
                if (oEmail != null)
                {
                    oEmail = null;
                }
                mime = null;
                sFinalEML = null;
            }

            return true;
        }

        public bool addEMLFromPath_AspEmail(string sEMLPath)
        {
            try
            {
                // Aspose writes the message into the mbox stream that is currently open. AddItem
                // runs this instead of the Chilkat path when aspose_set.
                MboxrdStorageWriter writer = new MboxrdStorageWriter(oMBoxFile, false);
                // The message is loaded from the EML file with Aspose. This path builds no From
                // line and escapes nothing itself, leaving the record layout to
                // MboxrdStorageWriter, which writes to oMBoxFile directly without going through
                // oSW.
                Aspose.Email.Mail.MailMessage msg = Aspose.Email.Mail.MailMessage.Load(sEMLPath);
                writer.WriteMessage(msg);
                writer.Dispose();
                writer = null;
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "addEMLFromPath", e.Message);
                return false;
            }
            return true;
        }

        private void WriteBinary(string sEMLPath, StringBuilder sFromLine)
        {
            try
            {
                // Fallback record: the From line, then each line of the EML file ended with CRLF,
                // then a blank line. ReadLine strips CR, LF or CRLF, so mixed line endings come
                // out as CRLF, and no From escaping is applied here. An error part-way through is
                // logged and leaves a partial record in the file.
                oSW.Write(System.Text.Encoding.UTF8.GetBytes(sFromLine.ToString()));
                oSW.Write(System.Text.Encoding.UTF8.GetBytes("\r\n"));

                string line;
                using (System.IO.StreamReader file = new System.IO.StreamReader(sEMLPath))
                {
                    while ((line = file.ReadLine()) != null)
                    {
                        oSW.Write(System.Text.Encoding.UTF8.GetBytes(line + "\r\n"));
                    }
                }

                oSW.Write(System.Text.Encoding.UTF8.GetBytes("\r\n\r\n"));
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "WriteBinary", ex.Message);
            }
        }

        private bool addEMLFromMIME(TORTEZA.SysMessagingItems.Mail p_objMail )
        {
            // Rebuilds the item as a Chilkat message from its fields: recipients, subject, sender,
            // received date, attachments and body. Attachments are written as temporary files
            // under <destination>\Attach and removed in finally. The message is saved over the
            // item's EML path, or to a new temporary path with temp_eml_set set. Returns false on
            // any exception and when an attachment failed.
            string mime = string.Empty;
            List<string> attachmentFilesList = new List<string>();
            string attachTempFolder = string.Empty;
            bool attachmentsAdded = true;
            Email emailObject = null;

            try
            {

                #region Chilkat Email Object

                emailObject = new Email();
                if (!string.IsNullOrEmpty(p_objMail.To))
                {
                    // Values containing CN= are split on commas, or on semicolons when there is no
                    // comma, and each non-empty piece is added as both name and address; CN=A,OU=B
                    // gives two entries, CN=A and OU=B. A CN= value with neither separator adds no
                    // recipient. Other values go to AddMultipleTo as one list.
                    if (p_objMail.To.Contains("CN="))
                    {
                        if (p_objMail.To.Contains(","))
                        {
                            string[] to = p_objMail.To.Split(new char[] { ',' });
                            foreach (string s in to)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    emailObject.AddTo(s, s);
                                }
                            }
                        }
                        else if (p_objMail.To.Contains(";"))
                        {
                            string[] to = p_objMail.To.Split(new char[] { ';' });
                            foreach (string s in to)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    emailObject.AddTo(s, s);
                                }
                            }
                        }
                    }
                    else
                    {
                        emailObject.AddMultipleTo(p_objMail.To);
                    }
                }
                // Cc follows the same splitting rules as To.
                if (!string.IsNullOrEmpty(p_objMail.CC))
                {
                    if (p_objMail.CC.Contains("CN="))
                    {
                        if (p_objMail.CC.Contains(","))
                        {
                            string[] cc = p_objMail.CC.Split(new char[] { ',' });
                            foreach (string s in cc)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    emailObject.AddCC(s, s);
                                }
                            }
                        }
                        else if (p_objMail.CC.Contains(";"))
                        {
                            string[] cc = p_objMail.CC.Split(new char[] { ';' });
                            foreach (string s in cc)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    emailObject.AddCC(s, s);
                                }
                            }
                        }
                    }
                    else
                    {
                        emailObject.AddMultipleCC(p_objMail.CC);
                    }
                }
                // Bcc follows the same splitting rules as To.
                if (!string.IsNullOrEmpty(p_objMail.BCC))
                {
                    if (p_objMail.BCC.Contains("CN="))
                    {
                        if (p_objMail.BCC.Contains(","))
                        {
                            string[] bcc = p_objMail.BCC.Split(new char[] { ',' });
                            foreach (string s in bcc)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    emailObject.AddBcc(s, s);
                                }
                            }
                        }
                        else if (p_objMail.BCC.Contains(";"))
                        {
                            string[] bcc = p_objMail.BCC.Split(new char[] { ';' });
                            foreach (string s in bcc)
                            {
                                if (!string.IsNullOrEmpty(s))
                                {
                                    emailObject.AddBcc(s, s);
                                }
                            }
                        }
                    }
                    else
                    {
                        emailObject.AddMultipleBcc(p_objMail.BCC);
                    }
                }
                if (!string.IsNullOrEmpty(p_objMail.Subject))
                {
                    emailObject.Subject = p_objMail.Subject;
                }

                // Set the sender values from the item
                if (!string.IsNullOrEmpty(p_objMail.SenderEmailAddress) && !string.IsNullOrEmpty(p_objMail.SenderName))
                {
                    string emailAddress = this.formatSenderEmailAddress(p_objMail.SenderEmailAddress);
                    emailObject.From = emailAddress;
                    emailObject.FromAddress = emailAddress;
                    emailObject.FromName = p_objMail.SenderName;

                }
                else if (!string.IsNullOrEmpty(p_objMail.SenderEmailAddress))
                {
                    string emailAddress = this.formatSenderEmailAddress(p_objMail.SenderEmailAddress);
                    emailObject.From = emailAddress;
                    emailObject.FromAddress = emailAddress;
                    emailObject.FromName = emailAddress;

                }
                else if (!string.IsNullOrEmpty(p_objMail.SenderName))
                {
                    emailObject.From = p_objMail.SenderName;
                    emailObject.FromAddress = p_objMail.SenderName;
                    emailObject.FromName = p_objMail.SenderName;
                }
                else
                {
                    string emailAddress = this.formatSenderEmailAddress(p_objMail.SenderEmailAddress);
                    emailObject.From = emailAddress;
                    emailObject.FromAddress = emailAddress;
                    emailObject.FromName = emailAddress;
                }

                StringBuilder header = new StringBuilder("From ");

                // FromAddress is assigned again here. With only a sender name, the name goes
                // through formatSenderEmailAddress, so a name without @ or CN= turns FromAddress
                // into ???@???.com while From and FromName keep the name.
                if (!string.IsNullOrEmpty(p_objMail.SenderEmailAddress))
                {
                    emailObject.FromAddress = formatSenderEmailAddress(p_objMail.SenderEmailAddress);
                    header = header.Append(p_objMail.SenderEmailAddress).Append(" ")
                        .Append(emailObject.LocalDate.DayOfWeek.ToString().Substring(0, 3)).Append(" ");
                }
                else if (!string.IsNullOrEmpty(p_objMail.SenderName))
                {
                    emailObject.FromAddress = formatSenderEmailAddress(p_objMail.SenderName);
                    header.Append(p_objMail.SenderName).Append(" ").Append(emailObject.LocalDate.DayOfWeek.
                        ToString().Substring(0, 3)).Append(" ");
                }

                header = header.Append(p_objMail.ReceivedDateTime.ToString("MMMM").Substring(0, 3)).
                 Append(" ").Append(p_objMail.ReceivedDateTime.Day).
                 Append(" ").Append(p_objMail.ReceivedDateTime.TimeOfDay).
                 Append(" ").Append(p_objMail.ReceivedDateTime.Year);


                string body = string.Empty;
                // The HTML body wins when present, otherwise the plain body is used. With neither,
                // the message is saved without a body.
                if (!string.IsNullOrEmpty(p_objMail.HTMLBody))
                {
                    body = p_objMail.HTMLBody;
                }
                else if (!string.IsNullOrEmpty(p_objMail.Body))
                {
                    body = p_objMail.Body;
                }

                // Both dates are set to the received time, so the LocalDate that addEMLFromPath
                // reads back for the mbox From line is the item's received time.
                emailObject.EmailDate = p_objMail.ReceivedDateTime;
                emailObject.LocalDate = p_objMail.ReceivedDateTime;


                if (p_objMail.Attachments != null)
                {
                    for (int i = 0; i < p_objMail.Attachments.Count; i++)
                    {
                        try
                        {
                            TORTEZA.SysMessagingItems.Attachment curAttachment = (TORTEZA.SysMessagingItems.Attachment)p_objMail.Attachments[i];

                            // All attachments share the folder <destination>\Attach.
                            // attachTempFolder remembers it so finally can delete the whole folder
                            // after every call.
                            string attachmentPath = m_DestinationFolder;
                            attachmentPath += Path.DirectorySeparatorChar + "Attach";
                            if (!Directory.Exists(attachmentPath))
                                Directory.CreateDirectory(attachmentPath);
                            attachTempFolder = attachmentPath;
                            // GetAttachmentFileName replaces invalid characters, so a:b.txt
                            // becomes a_b.txt.
                            attachmentPath += "\\" + GetAttachmentFileName(curAttachment.FileName);

                            // A name already taken in that folder gets (1), (2) and so on:
                            // report.pdf becomes report(1).pdf. False means no EMAIL suffix is
                            // added.
                            attachmentPath = GetNewFilePathIfFileAlreadyExists(attachmentPath, false);

                            // The path is listed before anything is written, so finally deletes it
                            // even when writing fails.
                            attachmentFilesList.Add(attachmentPath);

                            byte[] attContents = curAttachment.AsArray;

                            // Hidden attachments go in as related data straight from their bytes,
                            // with no file written. Every occurrence of their ContentID in the
                            // body is replaced by the ID Chilkat returns. A null ContentID makes
                            // Replace throw, and the outer catch records a failed attachment.
                            if (curAttachment.Hidden)
                            {
                                string contentId = emailObject.AddRelatedData(attachmentPath, curAttachment.AsArray);
                                body = body.Replace(curAttachment.ContentID, contentId);
                            }
                            else
                            {
                                // Embedded and ordinary attachments are handled the same way:
                                // written to disk, then attached from that file. continue skips
                                // the second copy of the steps.
                                if (curAttachment.IsEmbeded)
                                {
                                    try
                                    {
                                        File.WriteAllBytes(attachmentPath, attContents);
                                        emailObject.AddFileAttachment(attachmentPath);
                                    }
                                    catch (Exception ioException)
                                    {
                                        if (ioException.Message.Contains("There is not enough space on the disk"))
                                        {
                                            RaiseOnExportDriveFull();
                                        }
                                        m_LogFileObj.LogError(CLASS_NAME, "addEMLFromMIME", ioException.Message);
                                        attachmentsAdded = false;
                                    }
                                    continue;
                                }

                                try
                                {
                                    File.WriteAllBytes(attachmentPath, attContents);
                                    emailObject.AddFileAttachment(attachmentPath);
                                }
                                catch (Exception ioException)
                                {
                                    if (ioException.Message.Contains("There is not enough space on the disk"))
                                    {
                                        RaiseOnExportDriveFull();
                                    }
                                    m_LogFileObj.LogError(CLASS_NAME, "addEMLFromMIME", ioException.Message);
                                    attachmentsAdded = false;
                                }
                            }
                        }
                        catch (Exception exe)
                        {
                            // A failure on one attachment marks the result false, and the loop
                            // goes on with the next attachment.
                            if (exe.Message.Contains("There is not enough space on the disk"))
                            {
                                RaiseOnExportDriveFull();
                            }
                            m_LogFileObj.LogError(CLASS_NAME, "addEMLFromMIME", exe.Message);
                            attachmentsAdded = false;
                        }
                    }
                }

                // Runs after the loop, so the body set on the message already holds the new
                // content IDs of hidden attachments.
                body = formatBody(p_objMail, body, emailObject);

                mime = emailObject.GetMime();


                if (mime.Substring(mime.Length - 2, 2) == "\r\n")
                {
                    mime = mime.Substring(0, mime.Length - 2);
                }

                string bccAddress = this.getBCC(emailObject);

                // The item's EML file is replaced by the rebuilt message, so what AddItem loads
                // afterwards is built from the item's fields, not from the file as it was. A
                // failed delete is ignored, and SaveEml still runs.
                if (!string.IsNullOrEmpty(p_objMail.m_strEMLFilePath))
                {
                    if (File.Exists(p_objMail.m_strEMLFilePath))
                    {
                        try
                        {
                            File.Delete(p_objMail.m_strEMLFilePath);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    emailObject.SaveEml(p_objMail.m_strEMLFilePath);
                }
                else
                {
                    // A fresh GUID name is used so that items without an EML path never share a
                    // file name. AddItem writes it to the mbox, then deletes it.
                    p_objMail.m_strEMLFilePath = m_DestinationFolder + "\\" + System.Guid.NewGuid() + ".eml";
                    temp_eml_set = true;
                    emailObject.SaveEml(p_objMail.m_strEMLFilePath);
                }
                // Disposed and nulled here so finally does not dispose it a second time.
                emailObject.Dispose();
                emailObject = null;

                #endregion

            }
            catch (Exception inner)
            {
                // Disk-full errors raise the drive-full event. All errors are logged and the item
                // is reported as failed, with finally still removing the temporary attachments.
                if (inner.Message.Contains("There is not enough space on the disk"))
                {
                    RaiseOnExportDriveFull();
                }
                m_LogFileObj.LogError(CLASS_NAME, "addEMLFromMIME", inner.Message);
                return false;
            }
            finally
            {
                if (emailObject != null)
                    emailObject.Dispose();
                //Files attached to Eml
                foreach (string file in attachmentFilesList)
                {
                    try
                    {
                        if (File.Exists(file))
                            File.Delete(file);
                    }
                    catch (Exception e1)
                    {
                        m_LogFileObj.LogError(CLASS_NAME, "addEMLFromMIME", e1.Message);
                    }
                }
                try
                {
                    if (Directory.Exists(attachTempFolder))
                        Directory.Delete(attachTempFolder, true);
                }
                catch (Exception exDelete)
                {
                    m_LogFileObj.LogError(CLASS_NAME, "addEMLFromMIME", exDelete.Message);
                }
            }
            // False when an attachment could not be added to the rebuilt message.
            return attachmentsAdded;
        }

        private string getBCC(Email oEmail)
        {
            // Lists every Bcc entry, with single quotes removed and each followed by a semicolon,
            // after a Bcc: prefix; two entries give Bcc: a@x;b@y;. No entries give an empty
            // string.
            string bcc = string.Empty;
            try
            {
                if (oEmail != null)
                {
                    for (int bccIndex = 0; bccIndex < oEmail.NumBcc; bccIndex++)
                    {
                        bcc += oEmail.GetBcc(bccIndex).Replace("'", "") + ";";
                    }
                }
                if (!string.IsNullOrEmpty(bcc))
                    bcc = "Bcc: " + bcc;
            }
            catch (Exception ex)
            {
                m_LogFileObj.LogError(CLASS_NAME, "getBCC", ex.Message);
            }
            return bcc;
        }

        private string GetNewFilePathIfFileAlreadyExists(string DestinationFilePath, bool SaveAttachmentInNativeFormat)
        {
            string ProcessedFilePath = null;
            try
            {
                // Returns the full path with a free file name in the same folder. A path without
                // any backslash makes Substring throw, and null is returned after logging.
                string tempDestinationFilePath = DestinationFilePath;
                if (String.IsNullOrEmpty(DestinationFilePath))
                {
                    return null;
                }
                string NewFileName = GetNewFileName(tempDestinationFilePath, SaveAttachmentInNativeFormat);
                ProcessedFilePath = tempDestinationFilePath.Substring(0, tempDestinationFilePath.LastIndexOf('\\'));
                ProcessedFilePath = ProcessedFilePath + "\\" + NewFileName;
                // Over 254 characters, the base name is shortened by the length the numbering
                // added, and a free name is looked up again. Example: report.pdf taken gives
                // report(1).pdf, three characters longer. If that is too long, report loses three
                // characters to become rep.pdf, which gets its own number if taken. A path already
                // too long but with no clash loses nothing and is kept.
                if (IsLongFilePath(ProcessedFilePath))
                {
                    NewFileName = TrimNCharsInFileName(NewFileName, (ProcessedFilePath.Length - tempDestinationFilePath.Length));
                    ProcessedFilePath = tempDestinationFilePath.Substring(0, tempDestinationFilePath.LastIndexOf('\\'));
                    ProcessedFilePath = ProcessedFilePath + "\\" + NewFileName;
                    NewFileName = GetNewFileName(ProcessedFilePath, SaveAttachmentInNativeFormat);
                    ProcessedFilePath = tempDestinationFilePath.Substring(0, tempDestinationFilePath.LastIndexOf('\\'));
                    ProcessedFilePath = ProcessedFilePath + "\\" + NewFileName;
                }
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "GetNewFilePathIfFileAlreadyExists", e.Message);
            }
            return ProcessedFilePath;
        }

        private string TrimNCharsInFileName(string FileName, int NumOfCharsToTrim)
        {
            string processedFileName = null;
            try
            {
                // Cuts N characters from the end of the name before its last dot and keeps the
                // extension: report.pdf with 3 gives rep.pdf. A name without a dot, or an N longer
                // than the base name, makes Substring throw, and null is returned after logging.
                if (!String.IsNullOrEmpty(FileName))
                {
                    string attachmentExtn = FileName.Substring(FileName.LastIndexOf('.'));
                    string fileNameWithoutExtn = FileName.Substring(0, FileName.LastIndexOf('.'));
                    FileName = fileNameWithoutExtn.Substring(0, fileNameWithoutExtn.Length - NumOfCharsToTrim);
                    processedFileName = FileName + attachmentExtn;
                }
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "TrimNCharsInFileName", e.Message);
            }
            return processedFileName;
        }

        internal bool IsLongFilePath(string DestinationFilePath)
        {
            bool IsLongFilePath = false;
            try
            {
                // True only for a non-empty path longer than 254 characters; null or empty gives
                // false.
                if (!string.IsNullOrEmpty(DestinationFilePath))
                {
                    if (DestinationFilePath.Length > 254)
                    {
                        IsLongFilePath = true;
                    }
                }
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "IsLongFilePath", e.Message);
            }
            finally
            {
                DestinationFilePath = null;
            }
            return IsLongFilePath;
        }

        internal string GetNewFileName(string FilePath, bool saveAttachInNativeFormat)
        {
            string fileName = null;
            Int32 indexer = 0;
            string directory = null;
            try
            {
                // Looks for the first free name in the file's folder: with a.txt and a(1).txt
                // present, it returns a(2).txt. In native-attachment mode an EMAIL suffix follows
                // the number: a EMAIL.txt, then a(1) EMAIL.txt. Only the file name is returned. If
                // the path has no backslash, the exception is logged and null comes back.
                directory = FilePath.Substring(0, FilePath.LastIndexOf('\\')); directory = directory.TrimEnd(new char[] { '\\' });
                string actualFileName = Path.GetFileNameWithoutExtension(FilePath);
                string extension = Path.GetExtension(FilePath);
                if (!string.IsNullOrEmpty(extension) && !extension.Contains("."))
                    extension = "." + extension;
                string searchFileName = actualFileName;
                fileName = actualFileName;
                if (saveAttachInNativeFormat)
                {
                    searchFileName = searchFileName + " EMAIL";
                }
                string path = directory.TrimEnd(new char[] { '\\' }) + "\\" + searchFileName + extension;
                while (File.Exists(path))
                {
                    indexer++;
                    if (saveAttachInNativeFormat)
                    {
                        searchFileName = string.Concat(new object[] { actualFileName, "(", indexer, ") EMAIL" });
                    }
                    else
                    {
                        searchFileName = string.Concat(new object[] { actualFileName, "(", indexer, ")" });
                    }
                    path = directory.TrimEnd(new char[] { '\\' }) + "\\" + searchFileName + extension;
                }

                fileName = searchFileName + extension;
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "GetNewFileName", e.Message);
            }
            return fileName;
        }

        #region Processing File
        private string formatSenderEmailAddress(String p_SenderEmailAddress)
        {
            try
            {
                String emailAddress = string.Empty;
                // Null or empty gives the placeholder ???@???.com. A value with @ is returned as
                // is, and so is a value containing CN= without @. Anything else, such as a bare
                // display name, becomes the placeholder.
                if (string.IsNullOrEmpty(p_SenderEmailAddress))
                {
                    emailAddress = "???@???.com";
                }
                else
                {
                    if (!p_SenderEmailAddress.Contains("@"))
                    {
                        if (p_SenderEmailAddress.Contains("CN="))
                        {
                            return p_SenderEmailAddress;
                        }
                        emailAddress = "???@???.com";
                    }
                    else
                    {
                        emailAddress = p_SenderEmailAddress;
                    }
                }
                return emailAddress;
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "formatSenderEmailAddress", e.Message);
                return "";
            }
        }

        /// <summary>
        /// Escapes lines beginning with "From" in the body and sets the body on the email object.
        /// </summary>
        private string formatBody(Mail p_objMail, String f_Body, Chilkat.Email oEmail)
        {
            try
            {
                // The setter follows the same test the caller used to pick f_Body: with an HTML
                // body the escaped text is set as HTML, otherwise as plain text. With neither,
                // nothing is set and the body is returned unchanged.
                if (!string.IsNullOrEmpty(p_objMail.HTMLBody))
                {
                    f_Body = f_Body.Replace("\nFrom", "\n From").Replace("\nfrom", "\n from");
                    oEmail.SetHtmlBody(f_Body);
                }
                else if (!string.IsNullOrEmpty(p_objMail.Body))
                {
                    f_Body = f_Body.Replace("\nFrom", "\n From").Replace("\nfrom", "\n from");
                    oEmail.Body = f_Body;
                }
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "formatBody", e.Message);
            }
            return f_Body;
        }

        private string processingInlineImages(String f_Body, Chilkat.Email oEmail, TORTEZA.SysMessagingItems.Attachment p_Attachmnt, String AttachPath, Byte[] f_Data)
        {
            try
            {
                // A failed write of the image bytes is ignored; AddRelatedFile then adds the file
                // at that path and returns its content ID.
                File.WriteAllBytes(AttachPath, f_Data);
            }
            catch (Exception e)
            {
            }
            String contentId = oEmail.AddRelatedFile(AttachPath);
            // Each src= is followed to the next double quote. In <img src="img1.png"> the match is
            // at 5, the value starts at 10 and the quote is at 18, so the eight-character value
            // img1.png is taken. A value containing the attachment's file name is replaced
            // everywhere by cid: plus the content ID. Matches are found once, on the body as
            // passed in.
            Regex r = new Regex("src=");
            MatchCollection mc = r.Matches(f_Body);
            if (mc.Count > 0)
            {
                foreach (Match m in mc)
                {
                    try
                    {
                        int srcIndex = m.Index;
                        int closingQuoteIndex = f_Body.IndexOf("\"", srcIndex + 5);
                        int subLength = closingQuoteIndex - 2;
                        int SectionLength = (subLength) - (srcIndex + 4);
                        String srcValue = f_Body.Substring(srcIndex + 5, SectionLength + 1);
                        if (srcValue.Contains(p_Attachmnt.FileName))
                        {
                            f_Body = f_Body.Replace(srcValue, "cid:" + contentId);
                        }
                    }
                    catch (Exception e)
                    {
                        m_LogFileObj.LogError(CLASS_NAME, "processingInlineImages", e.Message);
                    }
                }
            }
            return f_Body;
        }
        #endregion Processing File

        /// <summary>
        /// Method to get Guid
        /// </summary>           
        /// <returns>Guid</returns>
        public override Guid GetWriterID()
        {
            return m_guid;
        }

        /// <summary>
        /// SaveMBox
        /// </summary>
        public void SaveMBox()
        {
            try
            {
                // Only the file stream is closed here; Release also closes oSW.
                if (oMBoxFile != null)
                {
                    oMBoxFile.Close();
                    oMBoxFile = null;
                }
            }
            catch (Exception e)
            {
                m_LogFileObj.LogError(CLASS_NAME, "SaveMBox", e.Message);
            }
        }

        public override void Release()
        {
            // The writer is closed first so its buffered bytes reach the file; closing a
            // BinaryWriter also closes the stream beneath it. Both fields are nulled so
            // createMboxFile opens a fresh pair next time.
            if (oSW != null)
            {
                oSW.Close();
                oSW = null;
            }

            if (oMBoxFile != null)
            {
                oMBoxFile.Close();
                oMBoxFile.Dispose();
                oMBoxFile = null;
            }

        }

        private static string GetAttachmentFileName(string fileName)
        {
            // Null or empty is returned unchanged. Invalid characters become _. A name made only
            // of dots and spaces, such as .., also has its dots turned into _, since such a name
            // is not a usable file name.
            if (string.IsNullOrEmpty(fileName))
                return fileName;
            string name = fileName;
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            if (name.Trim(new char[] { '.', ' ' }).Length == 0)
                name = name.Replace('.', '_');
            return name;
        }

        private string RemoveInvalidCharsFromFileName(string filename)
        {
            // Invalid characters become _ and the result is cut to 240 characters. The callers
            // pass only non-empty names, as a null one would throw here.
            string newfilename = filename;
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                newfilename = newfilename.Replace(c, '_');
            }
            if (newfilename.Length > 240)
            {
                newfilename = newfilename.Substring(0, 240);
            }
            return newfilename;
        }
    }

}
