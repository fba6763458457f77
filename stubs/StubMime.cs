// Shared by the stand-ins in this folder (not vendor code): the MimeKit and MsgKit calls that
// the Chilkat, Aspose and MailBee stand-ins hand their work on to.
using System.IO;
using System.Text;
using MimeKit;

namespace Stubs
{
    internal static class StubMime
    {
        /// <summary>
        /// A mailbox for an address; a value that is no SMTP address (a "CN=" name) is kept
        /// as it is, quoted.
        /// </summary>
        internal static MailboxAddress ToMailbox(string p_strName, string p_strAddress)
        {
            MailboxAddress objMailbox;
            if (!MailboxAddress.TryParse(p_strAddress, out objMailbox))
                objMailbox = new MailboxAddress(p_strAddress, "\"" + p_strAddress.Replace("\"", "") + "\"");
            if (p_strName != null)
                objMailbox.Name = p_strName;
            return objMailbox;
        }

        /// <summary>
        /// Adds a ';'-separated address list; blank entries add nothing.
        /// </summary>
        internal static void AddList(InternetAddressList p_objList, string p_strAddresses)
        {
            foreach (string strAddress in p_strAddresses.Split(';'))
            {
                InternetAddressList objParsed;
                if (strAddress.Trim().Length == 0)
                    continue;
                if (InternetAddressList.TryParse(strAddress, out objParsed))
                    p_objList.AddRange(objParsed);
                else
                    p_objList.Add(ToMailbox(null, strAddress.Trim()));
            }
        }

        /// <summary>
        /// The message's MIME text with CRLF line ends, without its Bcc header when asked.
        /// </summary>
        internal static string ToText(MimeMessage p_objMessage, bool p_bHideBcc)
        {
            FormatOptions objOptions = FormatOptions.Default.Clone();
            objOptions.NewLineFormat = NewLineFormat.Dos;
            if (p_bHideBcc)
                objOptions.HiddenHeaders.Add(HeaderId.Bcc);
            using (MemoryStream objStream = new MemoryStream())
            {
                p_objMessage.WriteTo(objOptions, objStream);
                return Encoding.UTF8.GetString(objStream.ToArray());
            }
        }

        /// <summary>
        /// Writes the message as an Outlook MSG file, replacing any file at that path.
        /// </summary>
        internal static void SaveMsg(MimeMessage p_objMessage, string p_strPath)
        {
            using (MemoryStream objEml = new MemoryStream())
            {
                p_objMessage.WriteTo(objEml);
                objEml.Position = 0;
                using (FileStream objMsg = new FileStream(p_strPath, FileMode.Create))
                {
                    MsgKit.Converter.ConvertEmlToMsg(objEml, objMsg);
                }
            }
        }

        /// <summary>
        /// Reads an Outlook MSG file back as a MIME message.
        /// </summary>
        internal static MimeMessage LoadMsg(string p_strPath)
        {
            MemoryStream objEml = new MemoryStream();
            using (FileStream objMsg = File.OpenRead(p_strPath))
            {
                MsgKit.Converter.ConvertMsgToEml(objMsg, objEml);
            }
            objEml.Position = 0;
            return MimeMessage.Load(objEml);
        }
    }
}
