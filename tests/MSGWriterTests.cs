/*
 * Exercises the two MSG routes of MailToMSGConverter, SaveMailUsingAspose and SaveMail. Each test
 * writes the shared test EML into a folder, wraps it as a mail item in CreateParams, saves it, and
 * reads the resulting MSG back through MsgKit and MimeKit. xUnit builds a new class instance for
 * every test, so each test gets its own folder and converter from the field initialisers. The
 * checks cover recipients, name clashes, the long-path fallback and its event, rejected
 * parameters, the demo body and an attached message.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailExaminerCommon.Forward;
using MimeKit;
using MSGWriter;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using Xunit;

namespace Tests
{
    public class MSGWriterTests
    {
        /// <summary>
        /// A multipart/mixed message whose second part is TestItems.Eml attached as message/rfc822
        /// under the name Inner.eml, so the last test can check that an attached message survives
        /// the trip into the MSG.
        /// </summary>
        private const string EmbeddedEml =
            "From: henry@example.com\r\nTo: ivy@example.com\r\nSubject: Fwd\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"YY\"\r\n\r\n--YY\r\nContent-Type: text/plain\r\n\r\nSee below.\r\n" +
            "--YY\r\nContent-Type: message/rfc822\r\nContent-Disposition: attachment; filename=\"Inner.eml\"\r\n\r\n" + TestItems.Eml + "--YY--\r\n";

        /// <summary>
        /// Made once per test instance, so clash checks such as the expected mail(1).msg only count
        /// files written by the same test.
        /// </summary>
        private readonly string m_strFolder = TestItems.NewFolder();
        private readonly MailToMSGConverter m_objConverter = new MailToMSGConverter();

        /// <summary>
        /// The destination and the temp folder are both this test's folder and the name is "mail".
        /// p_bDemo sets the demo flag together with an HTML demo text, which the demo test then
        /// searches for.
        /// </summary>
        private CreateParams NewItem(string p_strEml = TestItems.Eml, bool p_bDemo = false)
        {
            return new CreateParams
            {
                objGenericMsgItem = TestItems.NewMail(TestItems.WriteEml(m_strFolder, p_strEml)),
                DestinationFolderPath = m_strFolder,
                DestinationFileNameWithoutExtension = "mail",
                TempStorageFolderPath = m_strFolder,
                demoLimitationDetails = new DemoLimitationDetails { IS_DEMO_VERSION = p_bDemo, HTMLDEMOTEXT = "<p>Demo version</p>" }
            };
        }

        /// <summary>
        /// Calls the Aspose route with its fourth argument true and drops the bChanged and
        /// original-path outputs, which no test reads.
        /// </summary>
        private bool SaveAspose(CreateParams p_objParams, out string p_strSavedPath)
        {
            bool bChanged;
            string strOriginalPath;
            return m_objConverter.SaveMailUsingAspose(p_objParams, out p_strSavedPath, out bChanged, true, out strOriginalPath);
        }

        /// <summary>
        /// The same wrapper for SaveMail, which gives no original-path output.
        /// </summary>
        private bool SaveMailBee(CreateParams p_objParams, out string p_strSavedPath)
        {
            bool bChanged;
            return m_objConverter.SaveMail(p_objParams, out p_strSavedPath, out bChanged, true);
        }

        private static MimeMessage ReadMsg(string p_strPath)
        {
            MemoryStream objEml = new MemoryStream();
            using (FileStream objMsg = File.OpenRead(p_strPath))
                MsgKit.Converter.ConvertMsgToEml(objMsg, objEml);
            // The conversion leaves the stream at its end; without the rewind MimeMessage.Load
            // would start reading past the written EML.
            objEml.Position = 0;
            return MimeMessage.Load(objEml);
        }

        [Fact]
        public void SaveMailUsingAspose_WritesTheEmlWithTheItemsRecipients()
        {
            string strSaved;
            Assert.True(SaveAspose(NewItem(), out strSaved));
            // The returned path is normalised to '/' before it is compared with Path.Combine's
            // result, because the long-path test shows the converter joining with a backslash.
            Assert.Equal(Path.Combine(m_strFolder, "mail.msg"), strSaved.Replace('\\', '/'));

            MimeMessage objMessage = ReadMsg(strSaved);
            Assert.Equal("Old subject", objMessage.Subject);
            Assert.Contains("From the start it was clear.", objMessage.TextBody);
            // This route takes To, Cc and Bcc from the item's fields (two To addresses, one Cc and
            // one Bcc), not from the headers in the EML file.
            Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, objMessage.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("dave@example.com", objMessage.Cc.Mailboxes.Single().Address);
            Assert.Equal("eve@example.com", objMessage.Bcc.Mailboxes.Single().Address);

            // The same name again takes the first free one.
            Assert.True(SaveAspose(NewItem(), out strSaved));
            Assert.EndsWith("mail(1).msg", strSaved);
        }

        [Fact]
        public void SaveMail_WritesTheEmlThroughTheMailBeeRoute()
        {
            string strSaved;
            Assert.True(SaveMailBee(NewItem(), out strSaved));
            MimeMessage objMessage = ReadMsg(strSaved);
            Assert.Equal("Old subject", objMessage.Subject);
            // Here the single To address is the one written in the EML file itself, which sets
            // this route apart from the Aspose one.
            Assert.Equal("old-to@example.com", objMessage.To.Mailboxes.Single().Address);
            Assert.Contains("From the start it was clear.", objMessage.TextBody);

            Assert.True(SaveMailBee(NewItem(), out strSaved));
            Assert.EndsWith("mail(1).msg", strSaved);
        }

        [Fact]
        public void LongPath_LandsInTheShortFolder_AndIsReported()
        {
            List<ExportFileInfo> lstChanged = new List<ExportFileInfo>();
            m_objConverter.eOnLongPathToExport += info => lstChanged.Add(info);
            CreateParams objParams = NewItem();
            // 240 characters plus the folder and ".msg" make the full path too long, so the test
            // expects the file to be written in ShortFolderPath instead.
            objParams.DestinationFileNameWithoutExtension = new string('a', 240);
            objParams.ShortFolderPath = Path.Combine(m_strFolder, "short");
            // The short folder is made beforehand; the test does not expect the converter to
            // create it.
            Directory.CreateDirectory(objParams.ShortFolderPath);

            string strSaved;
            Assert.True(SaveAspose(objParams, out strSaved));
            // The expected path is joined with a literal backslash to match how the converter
            // builds it, whatever the platform's separator is.
            string strExpected = objParams.ShortFolderPath + "\\" + new string('a', 240) + ".msg";
            Assert.Equal(strExpected, strSaved);
            Assert.True(File.Exists(strSaved));
            // Exactly one event is expected, carrying both the path that would have been used and
            // the path actually written.
            Assert.Equal(m_strFolder + "\\" + new string('a', 240) + ".msg", lstChanged.Single().OriginalFileName);
            Assert.Equal(strExpected, lstChanged.Single().ChangedFileName);
        }

        [Fact]
        public void InvalidParameters_GiveFalse_AndWriteNothing()
        {
            string strSaved;
            // Two separate invalid cases: an empty destination folder and a missing mail item.
            CreateParams objNoDestination = NewItem();
            objNoDestination.DestinationFolderPath = "";
            CreateParams objNoItem = NewItem();
            objNoItem.objGenericMsgItem = null;

            Assert.False(SaveAspose(objNoDestination, out strSaved));
            Assert.False(SaveAspose(objNoItem, out strSaved));
            Assert.False(SaveMailBee(objNoItem, out strSaved));
            // None of the three failed calls may leave an MSG file behind.
            Assert.Empty(Directory.GetFiles(m_strFolder, "*.msg"));
        }

        [Fact]
        public void DemoVersion_PutsTheDemoTextInPlaceOfTheBody()
        {
            string strSaved;
            Assert.True(SaveMailBee(NewItem(TestItems.Eml, true), out strSaved));
            MimeMessage objMessage = ReadMsg(strSaved);
            Assert.Contains("Demo version", objMessage.HtmlBody);
            // Neither body may keep the original text once demo mode has replaced it.
            Assert.DoesNotContain("From the start", objMessage.HtmlBody + objMessage.TextBody);
        }

        [Fact]
        public void AttachedMessage_IsCarriedIntoTheMsg_AndItsTemporaryEmlRemoved()
        {
            string strSaved;
            Assert.True(SaveMailBee(NewItem(EmbeddedEml), out strSaved));
            MimeMessage objMessage = ReadMsg(strSaved);
            Assert.Equal("Fwd", objMessage.Subject);
            // Single throws unless there is exactly one attachment, and the cast fails unless it
            // is a message part, so both the count and the kind are checked.
            MessagePart objAttached = (MessagePart)objMessage.Attachments.Single();
            Assert.Equal("Old subject", objAttached.Message.Subject);
            // GetFiles throws if PrinoVexEmlFiles was never made, so this checks that the folder
            // exists and was emptied after the save.
            Assert.Empty(Directory.GetFiles(Path.Combine(m_strFolder, "PrinoVexEmlFiles")));
        }
    }
}
