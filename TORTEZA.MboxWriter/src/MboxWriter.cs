using System;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;

namespace TORTEZA.MboxWriter
{
    /// <summary>
    /// The mbox writer as a host sees it: Create makes one, the host subscribes to its events,
    /// adds folders and items, then calls Release.
    /// </summary>
    public abstract class MboxWriter
    {
        #region Events
        public delegate void ExportItemInfo(ItemInfo p_objItemInfo);
        public delegate void ExportDriveFull();

        public event ExportItemInfo OnExportSuccess;
        public event ExportItemInfo OnExportFailure;
        public event ExportDriveFull OnExportDriveFull;
        #endregion

        /// <summary>
        /// Creates a writer that exports into p_objCreateParam.p_strPath.
        /// </summary>
        public static MboxWriter Create(CreateWriterParams p_objCreateParam)
        {
            return new MboxWriterExecution(p_objCreateParam);
        }

        #region Abstract Methods
        public abstract bool AddFolder(Folder p_objFolder);
        public abstract bool AddFolderItems(Folder p_objFolder, CreateParams[] p_objCreateParamsItem);
        public abstract bool AddItem(Folder p_objFolder, CreateParams p_objItems);
        public abstract Guid GetWriterID();
        public abstract void Release();
        #endregion

        #region Protected Methods
        protected void RaiseOnExportSuccess(ItemInfo p_objItemInfo)
        {
            if (OnExportSuccess != null)
                OnExportSuccess(p_objItemInfo);
        }

        protected void RaiseOnExportFailure(ItemInfo p_objItemInfo)
        {
            if (OnExportFailure != null)
                OnExportFailure(p_objItemInfo);
        }

        protected void RaiseOnExportDriveFull()
        {
            if (OnExportDriveFull != null)
                OnExportDriveFull();
        }
        #endregion
    }
}
