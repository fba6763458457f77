/*
 * Drives MboxWriter through its public calls and then reads the .mbox text back to check what was
 * written. A writer is made by Create with a destination, a mode and a subtype; items go in
 * through AddFolder, AddItem or AddFolderItems, and Release closes the files. Each test instance
 * has its own destination folder and collects the subjects that OnExportSuccess reports, so tests
 * can see which items the writer counted as exported. The cases cover folder directories and long
 * folder names, the message rebuilt from item fields, items without an EML file, the Aspose
 * subtype's quoting, the Append and Create modes, and failures that return false and log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using log4net.Appender;
using log4net.Config;
using TORTEZA.MboxWriter;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;
using Xunit;

namespace Tests
{
    public class MboxWriterTests
    {
        private readonly string m_strDestination = TestItems.NewFolder();
        private readonly List<string> m_lstExported = new List<string>();

        /// <summary>
        /// Every writer made here reports its successes into m_lstExported; the subtype is Chilkat
        /// unless one is given.
        /// </summary>
        private MboxWriter NewWriter(Mode p_objMode, WriterSubTypes p_objSubType = WriterSubTypes.Chilkat)
        {
            MboxWriter objWriter = MboxWriter.Create(new CreateWriterParams { p_strPath = m_strDestination, objMode = p_objMode, objWriterSubTypes = p_objSubType });
            objWriter.OnExportSuccess += info => m_lstExported.Add(info.Subject);
            return objWriter;
        }

        /// <summary>
        /// Each call writes the shared EML into the destination and wraps it as a new mail item, so
        /// repeated calls give separate items.
        /// </summary>
        private CreateParams NewItem(string p_strEml = TestItems.Eml)
        {
            return new CreateParams { objGenericMsgItem = TestItems.NewMail(TestItems.WriteEml(m_strDestination, p_strEml)) };
        }

        /// <summary>
        /// An mbox sits in the folder's directory and is named after the folder's last segment, so
        /// \Inbox\Work is read from Inbox/Work/Work.mbox.
        /// </summary>
        private string MboxText(string p_strFolderPath, string p_strName)
        {
            return File.ReadAllText(Path.Combine(m_strDestination, p_strFolderPath, p_strName + ".mbox"));
        }

        [Fact]
        public void AddFolder_MakesTheFolderDirectory_AndMovesLongNamesUnderLongPathMailsFolder()
        {
            MboxWriter objWriter = NewWriter(Mode.Create);
            Assert.True(objWriter.AddFolder(TestItems.NewMailFolder("\\Inbox\\Work")));
            Assert.True(Directory.Exists(Path.Combine(m_strDestination, "Inbox", "Work")));

            // A 200-character parent makes the path too long. The writer then renames the folder
            // to the first 20 of its 70 characters plus "LongPathFile" and places it under
            // LongPathMailsFolder rather than in the nested directories.
            string strLongName = new string('n', 70);
            Folder objLong = TestItems.NewMailFolder("\\" + new string('p', 200) + "\\" + strLongName);
            Assert.True(objWriter.AddFolder(objLong));
            Assert.Equal(new string('n', 20) + "LongPathFile", objLong.m_strFolderName);
            Assert.True(Directory.Exists(Path.Combine(m_strDestination, "LongPathMailsFolder", objLong.m_strFolderName)));
        }

        [Fact]
        public void AddItem_WritesTheMessageRebuiltFromTheItemsFields()
        {
            MboxWriter objWriter = NewWriter(Mode.Create);
            Assert.True(objWriter.AddItem(TestItems.NewMailFolder("\\Inbox\\Work"), NewItem()));
            // Release comes before any reading, so the file is closed when its text is checked.
            objWriter.Release();

            // The text is split on CRLF because records are written with CRLF line ends.
            string[] arrLines = MboxText("Inbox/Work", "Work").Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The separator line is built from the sender's address and the date, in the mbox
            // "From " form.
            Assert.Equal("From alice@example.com Tue Mar 5 14:07:09 2013", arrLines[0]);
            // The Bcc header comes straight after the separator, before all other headers.
            Assert.Equal("Bcc: eve@example.com", arrLines[1]);
            Assert.Contains("To: bob@example.com, carol@example.com", arrLines);
            Assert.Contains("Cc: dave@example.com", arrLines);
            Assert.Contains("Subject: Quarterly", arrLines);
            Assert.Contains("From: Alice <alice@example.com>", arrLines);
            Assert.Contains(arrLines, l => l.Contains("filename=report.txt"));
            Assert.Contains("numbers 1 2 3", arrLines);
            // The body line that began with "From" is expected with a leading space, and the next
            // check confirms that the separator is then the only line starting with "From ".
            Assert.Contains(" From the start it was clear.", arrLines);
            Assert.Single(arrLines, l => l.StartsWith("From "));
            // The old sender and recipients in the EML file must not appear, since the headers are
            // rebuilt from the item's fields.
            Assert.DoesNotContain(arrLines, l => l.Contains("old@example.com") || l.Contains("old-to@example.com"));
            Assert.Equal(new[] { "Quarterly" }, m_lstExported);

            // Back to a folder whose file exists: its items go into its own file.
            objWriter.AddItem(TestItems.NewMailFolder("\\Sent"), NewItem());
            objWriter.AddItem(TestItems.NewMailFolder("\\Inbox\\Work"), NewItem());
            objWriter.Release();
            // Work.mbox holds the first item plus the one added after switching to Sent and back,
            // so it has two separators, while Sent has one.
            Assert.Equal(2, Regex.Matches(MboxText("Inbox/Work", "Work"), "^From alice", RegexOptions.Multiline).Count);
            Assert.Single(Regex.Matches(MboxText("Sent", "Sent"), "^From alice", RegexOptions.Multiline).Cast<Match>());
        }

        [Fact]
        public void AddItem_WritesAnItemWithoutEmlFile_AndLeavesNoTemporaryFile()
        {
            // The EML file is deleted and its path cleared, so the message can only come from the
            // item's fields.
            CreateParams objItem = NewItem();
            File.Delete(((Mail)objItem.objGenericMsgItem).m_strEMLFilePath);
            ((Mail)objItem.objGenericMsgItem).m_strEMLFilePath = null;
            MboxWriter objWriter = NewWriter(Mode.Create);
            Assert.True(objWriter.AddItem(TestItems.NewMailFolder("\\Inbox"), objItem));
            objWriter.Release();

            string strMbox = MboxText("Inbox", "Inbox");
            Assert.StartsWith("From alice@example.com Tue Mar 5 14:07:09 2013\r\nBcc: eve@example.com\r\n", strMbox);
            Assert.Contains("Subject: Quarterly", strMbox);
            // The search is recursive: no .eml file may be left anywhere under the destination.
            Assert.Empty(Directory.GetFiles(m_strDestination, "*.eml", SearchOption.AllDirectories));
            Assert.Equal(new[] { "Quarterly" }, m_lstExported);
        }

        [Fact]
        public void AddFolderItems_WritesEveryItemIntoTheFoldersFile()
        {
            MboxWriter objWriter = NewWriter(Mode.Create);
            Assert.True(objWriter.AddFolderItems(TestItems.NewMailFolder("\\Inbox"), new[] { NewItem(), NewItem() }));
            objWriter.Release();
            Assert.Equal(2, Regex.Matches(MboxText("Inbox", "Inbox"), "^From alice@example.com ", RegexOptions.Multiline).Count);
            // This search is not recursive, so it checks that no .mbox file was left beside the
            // folder directories.
            Assert.Empty(Directory.GetFiles(m_strDestination, "*.mbox"));
        }

        [Fact]
        public void AsposeSubtype_WritesMboxrdRecords()
        {
            MboxWriter objWriter = NewWriter(Mode.Create, WriterSubTypes.Aspose);
            CreateParams objItem = NewItem();
            ((Mail)objItem.objGenericMsgItem).Body = "Quoted:\r\n>From the start\r\n";
            Assert.True(objWriter.AddItem(TestItems.NewMailFolder("\\Inbox"), objItem));
            objWriter.Release();

            string strMbox = MboxText("Inbox", "Inbox");
            Assert.Matches("^From alice@example.com Tue Mar 5 14:07:09 2013\r\n", strMbox);
            Assert.Contains("\r\n>>From the start\r\n", strMbox);
            // Each record ends with an empty line, so the file ends in two CRLFs.
            Assert.EndsWith("\r\n\r\n", strMbox);
        }

        [Fact]
        public void Modes_AppendAddsToTheFile_CreateStartsItAnew_ReleaseClosesIt()
        {
            string strMbox = Path.Combine(m_strDestination, "Inbox", "Inbox.mbox");
            Directory.CreateDirectory(Path.GetDirectoryName(strMbox));
            // An existing mbox holding one old record, to see whether a writer keeps it or
            // replaces it.
            File.WriteAllText(strMbox, "From old@example.com Mon Jan 1 00:00:00 2001\r\n\r\nold\r\n\r\n");

            MboxWriter objAppend = NewWriter(Mode.Append);
            objAppend.AddItem(TestItems.NewMailFolder("\\Inbox"), NewItem());
            objAppend.Release();
            // Append keeps the old record at the start and adds the new one after it.
            Assert.StartsWith("From old@example.com", File.ReadAllText(strMbox));
            Assert.Contains("Subject: Quarterly", File.ReadAllText(strMbox));

            // Create writes a new file; like Append, it adds to a file that is already there.
            MboxWriter objCreate = NewWriter(Mode.Create);
            // Each writer has its own ID.
            Assert.NotEqual(objAppend.GetWriterID(), objCreate.GetWriterID());
            // The file is deleted before the Create writer's first item, so the check below sees
            // only the new record.
            File.Delete(strMbox);
            objCreate.AddItem(TestItems.NewMailFolder("\\Inbox"), NewItem());
            // The check runs before Release, so the record must already be in the file and the
            // file readable while the writer holds it.
            Assert.StartsWith("From alice@example.com", File.ReadAllText(strMbox));

            // Released, the writer opens the file afresh for the next item.
            objCreate.Release();
            File.Delete(strMbox);
            objCreate.AddItem(TestItems.NewMailFolder("\\Inbox"), NewItem());
            objCreate.Release();
            // A single record shows that the item went into a newly made file.
            Assert.Single(Regex.Matches(File.ReadAllText(strMbox), "^From alice", RegexOptions.Multiline).Cast<Match>());
        }

        [Fact]
        public void AddItem_GivesFalseAndLogsForAFolderWithoutIds_AndForNoFolder()
        {
            MemoryAppender objLog = new MemoryAppender();
            // A memory appender on the repository of the assembly holding Logger.ExceptionLogger
            // captures the writer's log events so they can be counted.
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Logger.ExceptionLogger).Assembly), objLog);
            MboxWriter objWriter = NewWriter(Mode.Create);
            Folder objFolder = TestItems.NewMailFolder("\\Inbox");
            // With no folder ID the item is refused.
            objFolder.m_objFolderID = null;

            Assert.False(objWriter.AddItem(objFolder, NewItem()));
            Assert.False(objWriter.AddItem(null, NewItem()));
            Assert.False(objWriter.AddFolder(null));
            objWriter.Release();
            Assert.Empty(m_lstExported);
            // Only the two failed AddItem calls have log messages containing "AddItem", and none
            // of the three failures counts as an export.
            Assert.Equal(2, objLog.GetEvents().Count(e => e.RenderedMessage.Contains("AddItem")));

            // No mbox can be opened where a file stands in for the folder, and an attachment
            // without content can't be written: both items fail.
            List<string> lstFailed = new List<string>();
            // The handler is subscribed only now, so the three earlier failures do not reach
            // lstFailed.
            objWriter.OnExportFailure += info => lstFailed.Add(info.Subject);
            // A plain file named Blocked takes the place where the folder's directory would go.
            File.WriteAllText(Path.Combine(m_strDestination, "Blocked"), "");
            Assert.False(objWriter.AddItem(TestItems.NewMailFolder("\\Blocked"), NewItem()));
            CreateParams objItem = NewItem();
            ((Mail)objItem.objGenericMsgItem).Attachments.Add(new Attachment { FileName = "lost.txt" });
            Assert.False(objWriter.AddItem(TestItems.NewMailFolder("\\Inbox"), objItem));
            objWriter.Release();
            // Both failures are reported with the item's subject, and neither counts as a success.
            Assert.Equal(new[] { "Quarterly", "Quarterly" }, lstFailed);
            Assert.Empty(m_lstExported);
            // At least one failure is logged with a message naming addEMLFromMIME.
            Assert.Contains(objLog.GetEvents(), e => e.RenderedMessage.Contains("addEMLFromMIME"));
            // Resetting the repository removes the memory appender so later tests don't log into
            // it.
            log4net.LogManager.GetRepository(typeof(Logger.ExceptionLogger).Assembly).ResetConfiguration();
        }
    }
}
