/*
 * Contracts for the remoted mail pool and for the capture settings. The types passed through the
 * pool are marked Serializable, so clients work on copies, and changes they make to them stay
 * local.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// The pool of mail folders that capture clients and the server check out, served over
    /// remoting.
    /// </summary>
    public interface IMailPool
    {
        bool DownloadEmailFromServer { get; }
        void CheckIn(Guid emailCaptureFolderId);
        EmailCapture Update(EmailCapture emailCapture);
        void Update(IList<EmailCapture> emailCaptureList);
        /// <summary>
        /// The tests expect a second call for the same user to return nothing until CheckIn, and
        /// forceCheckOutAll to return folders already held.
        /// </summary>
        IList<AccountLong> CheckOut(Guid userId, bool forceCheckOutAll);
        IList<AccountLong> CheckOut();
        IList<EmailCapture> LoadAllEmailCapture(Guid emailCaptureFolderId, DateTime lastSyncTime);
        IList<EmailCapture> LoadAllEmailCapture(Guid emailCaptureFolderId);
        EmailCaptureFolder Save(EmailCaptureFolder emailCaptureFolder);
        bool CheckOutByClient(string emailAddress, string folderName);
        void SetCurrentServerDownload(string emailAddress, string folderName);
        void ResetCurrentServerDownload();
        void Delete(IList<EmailCapture> emailCaptureList);
    }

    public interface IEmailCaptureConfig
    {
        string MailFolder { get; }
        string TempFolder { get; }
        int MaxInboxWorker { get; }
        int MaxOtherWorker { get; }
    }
}
