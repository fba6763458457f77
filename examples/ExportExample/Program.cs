/*
 * Command-line host that reads EML files with MimeKit into Mail items and exports them either to
 * an mbox file through MboxWriter or to MSG files through MailToMSGConverter. Main checks the
 * arguments, makes a work folder for the run under the system temp path and deletes it after the
 * export, so the EML copies that ReadMail leaves there last only for the run. The exit code is 0
 * when every step succeeded, 1 when any step failed and 2 for bad arguments.
 */
using System;
using System.IO;
using System.Linq;
using MimeKit;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;

namespace ExportExample
{
    /// <summary>
    /// Does a host's part for the writers: turns EML files into mail items, as a mailbox reader
    /// would, and hands them to a writer.
    ///   ExportExample mbox|mboxrd &lt;destination&gt; &lt;folder path&gt; &lt;eml file&gt;...
    ///   ExportExample msg|msg-mailbee &lt;destination&gt; &lt;eml file&gt;...
    /// </summary>
    class Program
    {
        const string DEMO_HTML_TEXT = "<p>Exported by the ExportExample trial version: the body is left out.</p>";

        static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            // The mbox modes need a folder path and at least one EML file, four arguments in all;
            // the msg modes need at least one EML file, three arguments in all.
            bool bMbox = args.Length >= 4 && (args[0] == "mbox" || args[0] == "mboxrd");
            if (!bMbox && (args.Length < 3 || (args[0] != "msg" && args[0] != "msg-mailbee")))
            {
                Console.Error.WriteLine("usage: ExportExample mbox|mboxrd <destination> <folder path> <eml file>...");
                Console.Error.WriteLine("       ExportExample msg|msg-mailbee <destination> <eml file>...");
                return 2;
            }
            // A Guid in the name keeps runs apart. The finally block deletes the folder and
            // everything in it, even when the export throws.
            string strWorkFolder = Path.Combine(Path.GetTempPath(), "ExportExample-" + Guid.NewGuid());
            Directory.CreateDirectory(strWorkFolder);
            try
            {
                return bMbox ? ExportMbox(args, strWorkFolder) : ExportMsg(args, strWorkFolder);
            }
            finally
            {
                Directory.Delete(strWorkFolder, true);
            }
        }

        static int ExportMbox(string[] args, string p_strWorkFolder)
        {
            Folder objFolder = new Folder();
            objFolder.m_folderPath = args[2];
            // The folder name is the last '\'-separated part: "\Inbox\Work\" trims to
            // "\Inbox\Work" and gives "Work".
            objFolder.m_strFolderName = args[2].TrimEnd('\\').Split('\\').Last();
            objFolder.m_objFolderID = new FolderID { m_objMailboxId = new MailboxID { m_strReaderID = "ExportExample" } };

            CreateWriterParams objWriterParams = new CreateWriterParams();
            objWriterParams.p_strPath = args[1];
            objWriterParams.objMode = Mode.Create;
            // mboxrd selects the Aspose writer and mbox the Chilkat one.
            objWriterParams.objWriterSubTypes = args[0] == "mboxrd" ? WriterSubTypes.Aspose : WriterSubTypes.Chilkat;
            TORTEZA.MboxWriter.MboxWriter objWriter = TORTEZA.MboxWriter.MboxWriter.Create(objWriterParams);
            objWriter.OnExportSuccess += info => Console.WriteLine("exported: " + info.FolderPath + " | " + info.Subject);
            objWriter.OnExportFailure += info => Console.WriteLine("failed: " + info.FolderPath + " | " + info.Subject);
            objWriter.OnExportDriveFull += () => Console.WriteLine("drive full");

            // &= always evaluates AddItem, so every file is still tried after a failure, while a
            // single false makes the exit code 1.
            bool bAllDone = objWriter.AddFolder(objFolder);
            foreach (string strEmlFile in args.Skip(3))
            {
                CreateParams objParams = new CreateParams();
                objParams.objGenericMsgItem = ReadMail(strEmlFile, p_strWorkFolder);
                bAllDone &= objWriter.AddItem(objFolder, objParams);
            }
            // Release runs after the last item and before the exit code is returned.
            objWriter.Release();
            return bAllDone ? 0 : 1;
        }

        static int ExportMsg(string[] args, string p_strWorkFolder)
        {
            MSGWriter.MailToMSGConverter objConverter = new MSGWriter.MailToMSGConverter();
            objConverter.eOnLongPathToExport += info => Console.WriteLine("long path: " + info.OriginalFileName + " -> " + info.ChangedFileName);
            objConverter.eDriveFullInfo += () => Console.WriteLine("drive full");
            // The short folder sits under the destination and exists before any item names it as
            // ShortFolderPath.
            string strShortFolder = Path.Combine(args[1], "Short");
            Directory.CreateDirectory(strShortFolder);

            bool bAllDone = true;
            foreach (string strEmlFile in args.Skip(2))
            {
                CreateParams objParams = new CreateParams();
                objParams.objGenericMsgItem = ReadMail(strEmlFile, p_strWorkFolder);
                objParams.DestinationFolderPath = args[1];
                objParams.DestinationFileNameWithoutExtension = Path.GetFileNameWithoutExtension(strEmlFile);
                objParams.ShortFolderPath = strShortFolder;
                objParams.TempStorageFolderPath = p_strWorkFolder;
                // This host has no licence: it runs as the trial version.
                objParams.demoLimitationDetails = new DemoLimitationDetails { IS_DEMO_VERSION = true, HTMLDEMOTEXT = DEMO_HTML_TEXT };

                string strSavedPath, strOriginalPath;
                bool bChanged;
                // msg calls SaveMailUsingAspose and msg-mailbee calls SaveMail; both fill in the
                // saved path and the changed flag.
                bool bDone = args[0] == "msg"
                    ? objConverter.SaveMailUsingAspose(objParams, out strSavedPath, out bChanged, true, out strOriginalPath)
                    : objConverter.SaveMail(objParams, out strSavedPath, out bChanged, true);
                // When the saved path is null, the message shows the input file's path.
                Console.WriteLine((bDone ? "saved: " : "failed: ") + (strSavedPath ?? strEmlFile));
                bAllDone &= bDone;
            }
            return bAllDone ? 0 : 1;
        }

        /// <summary>
        /// A mail item from an EML file: its fields and attachments, and a copy of the file in
        /// the work folder as m_strEMLFilePath, since the writers rewrite that file.
        /// </summary>
        static Mail ReadMail(string p_strEmlFile, string p_strWorkFolder)
        {
            MimeMessage objMessage = MimeMessage.Load(p_strEmlFile);
            Mail objMail = new Mail();
            // The copy gets a Guid name, so input files that share a name do not collide in the
            // work folder.
            objMail.m_strEMLFilePath = Path.Combine(p_strWorkFolder, Guid.NewGuid() + ".eml");
            File.Copy(p_strEmlFile, objMail.m_strEMLFilePath);
            objMail.To = JoinAddresses(objMessage.To);
            objMail.CC = JoinAddresses(objMessage.Cc);
            objMail.BCC = JoinAddresses(objMessage.Bcc);
            objMail.Subject = objMessage.Subject;
            MailboxAddress objSender = objMessage.From.Mailboxes.FirstOrDefault();
            if (objSender != null)
            {
                objMail.SenderEmailAddress = objSender.Address;
                objMail.SenderName = objSender.Name;
            }
            // The received and sent times both come from the one Date header, in local time.
            objMail.ReceivedDateTime = objMessage.Date.LocalDateTime;
            objMail.SentOn = objMessage.Date.LocalDateTime;
            objMail.HTMLBody = objMessage.HtmlBody;
            objMail.Body = objMessage.TextBody;
            foreach (MimeEntity objPart in objMessage.BodyParts)
            {
                // Skipped: inline text parts, which are the bodies, and inline parts without a
                // Content-ID. Kept: every attachment, and inline non-text parts with a Content-ID,
                // such as an image the HTML shows through a "cid:" reference; these become Hidden
                // attachments.
                if (!objPart.IsAttachment && (objPart is TextPart || string.IsNullOrEmpty(objPart.ContentId)))
                    continue;
                Attachment objAttachment = new Attachment();
                MemoryStream objContent = new MemoryStream();
                if (objPart is MessagePart)
                {
                    ((MessagePart)objPart).Message.WriteTo(objContent);
                    // The name comes from Content-Disposition, else the subject plus ".eml"; a
                    // message with no subject gives just ".eml".
                    objAttachment.FileName = objPart.ContentDisposition?.FileName ?? ((MessagePart)objPart).Message.Subject + ".eml";
                    objAttachment.IsEmbeded = true;
                }
                else
                {
                    ((MimePart)objPart).Content.DecodeTo(objContent);
                    // A part with no file name is named by its Content-ID.
                    objAttachment.FileName = ((MimePart)objPart).FileName ?? objPart.ContentId;
                    objAttachment.Hidden = !objPart.IsAttachment;
                    objAttachment.ContentID = objPart.ContentId;
                }
                objAttachment.AsArray = objContent.ToArray();
                objMail.Attachments.Add(objAttachment);
            }
            return objMail;
        }

        static string JoinAddresses(InternetAddressList p_objList)
        {
            return string.Join(";", p_objList.Mailboxes.Select(m => m.Address));
        }
    }
}
