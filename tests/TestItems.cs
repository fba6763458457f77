/*
 * Builds test fixtures: a new temp folder, an EML file written into it, a Folder pointing at a
 * path, and a Mail item whose header fields differ from the EML's. A test can take NewFolder's
 * path to WriteEml and hand the returned file path to NewMail. Each folder and file name comes
 * from a new GUID, so calls share nothing, and nothing here deletes them.
 */
using System;
using System.IO;
using System.Text;
using TORTEZA.SysMessagingItems;
using Xunit;

// log4net's configuration and the MSG writer's demo settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Folders, EML files and mail items as a host makes them.
    /// </summary>
    internal static class TestItems
    {
        /// <summary>
        /// Headers end at the first blank line; the body is the same text as NewMail's Body, so
        /// only header-derived fields tell the two apart.
        /// </summary>
        internal const string Eml =
            "From: Old Sender <old@example.com>\r\nTo: old-to@example.com\r\nSubject: Old subject\r\n" +
            "Date: Wed, 06 Mar 2013 09:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" +
            "Hello\r\nFrom the start it was clear.\r\n";

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens.
            string strPath = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strPath);
            return strPath;
        }

        internal static string WriteEml(string p_strFolder, string p_strText)
        {
            string strPath = Path.Combine(p_strFolder, Guid.NewGuid().ToString("N") + ".eml");
            File.WriteAllText(strPath, p_strText);
            return strPath;
        }

        internal static Folder NewMailFolder(string p_strPath)
        {
            Folder objFolder = new Folder();
            objFolder.m_folderPath = p_strPath;
            // Keeps the text after the last backslash, e.g. C:\tmp\tests-ab gives tests-ab; with
            // no backslash LastIndexOf returns -1 and the whole path is kept.
            objFolder.m_strFolderName = p_strPath.Substring(p_strPath.LastIndexOf('\\') + 1);
            // Only the reader ID is set in the nested IDs.
            objFolder.m_objFolderID = new FolderID { m_objMailboxId = new MailboxID { m_strReaderID = "reader" } };
            return objFolder;
        }

        /// <summary>
        /// A mail item whose fields differ from those of Eml, with one attachment.
        /// </summary>
        internal static Mail NewMail(string p_strEmlPath)
        {
            Mail objMail = new Mail();
            objMail.m_strEMLFilePath = p_strEmlPath;
            objMail.To = "bob@example.com;carol@example.com";
            objMail.CC = "dave@example.com";
            objMail.BCC = "eve@example.com";
            objMail.Subject = "Quarterly";
            objMail.SenderEmailAddress = "alice@example.com";
            objMail.SenderName = "Alice";
            objMail.ReceivedDateTime = new DateTime(2013, 3, 5, 14, 7, 9);
            objMail.SentOn = objMail.ReceivedDateTime;
            objMail.Body = "Hello\r\nFrom the start it was clear.\r\n";
            // This is the one attachment; its content is the ASCII bytes of a short string.
            objMail.Attachments.Add(new Attachment { FileName = "report.txt", AsArray = Encoding.ASCII.GetBytes("numbers 1 2 3") });
            return objMail;
        }
    }
}
