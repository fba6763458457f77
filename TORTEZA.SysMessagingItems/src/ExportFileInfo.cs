namespace MailExaminerCommon.Forward
{
    /// <summary>
    /// The path an export asked for and the path it was written to instead.
    /// </summary>
    public class ExportFileInfo
    {
        public string OriginalFileName;
        public string ChangedFileName;
    }
}
