/*
 * Serializable data shapes passed between the database readers, the mail pool and its remoting
 * clients: accounts with their server and sync folders, pool entries for one account folder,
 * captured mails and capture folders. AccountLong keeps a reference to its Account and reads
 * UserId through it, so it follows later changes to that account object. Only CheckOutUserId on an
 * AccountLong can change. EmailCapture.EmailCaptureFolderId matches EmailCaptureFolder.Id.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// Stored as the member name text and read back with a case-sensitive Enum.Parse, so renaming a
    /// member breaks reading existing rows.
    /// </summary>
    public enum AccountType
    {
        Imap,
        Pop3,
        Exchange,
        GoogleApi,
        NoSync
    }

    /// <summary>
    /// The protocol column must hold exactly "POP3" or "IMAP", because the parse ignores no case.
    /// </summary>
    public enum MailProtocol
    {
        POP3,
        IMAP
    }

    [Serializable]
    public class MailServer
    {
        public MailProtocol Protocol { get; set; }
    }

    [Serializable]
    public class Folder
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// A mail account; UserId is Guid.Empty when the account has no user.
    /// </summary>
    [Serializable]
    public class Account
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public AccountType Type { get; set; }
        public string EmailAddress { get; set; }
        public MailServer IncomingServer { get; set; }
        /// <summary>
        /// AccountDao fills this with an empty list, never null, for an account without sync folder
        /// rows.
        /// </summary>
        public IList<Folder> EmailSyncFolders { get; set; }
        public bool DownloadEmail { get; set; }
        public bool DownloadEmailFromClient { get; set; }
        public bool IsRemoved { get; set; }
    }

    /// <summary>
    /// One folder of an account in the pool; CheckOutUserId is Guid.Empty while no user holds it.
    /// </summary>
    [Serializable]
    public class AccountLong
    {
        private readonly Account m_account;
        private readonly Guid m_emailCaptureFolderId;
        private readonly string m_folderName;

        public AccountLong(Guid emailCaptureFolderId, Account account, string folderName)
        {
            m_emailCaptureFolderId = emailCaptureFolderId;
            m_account = account;
            m_folderName = folderName;
        }

        public Guid EmailCaptureFolderId
        {
            get { return m_emailCaptureFolderId; }
        }

        public Account Account
        {
            get { return m_account; }
        }

        public string FolderName
        {
            get { return m_folderName; }
        }

        public Guid UserId
        {
            get { return m_account.UserId; }
        }

        public Guid CheckOutUserId { get; set; }
    }

    /// <summary>
    /// A captured mail; Uid is the mail's id in its mailbox.
    /// </summary>
    [Serializable]
    public class EmailCapture
    {
        public Guid Id { get; set; }
        public Guid EmailCaptureFolderId { get; set; }
        public string Uid { get; set; }
        public bool IsRemoved { get; set; }
        /// <summary>
        /// EmailCaptureDao sets this to DateTime.UtcNow on every write, and the by-time load
        /// compares a given time against it.
        /// </summary>
        public DateTime LastSyncTime { get; set; }
    }

    [Serializable]
    public class EmailCaptureFolder
    {
        public Guid Id { get; set; }
        public string EmailAddress { get; set; }
        public string FolderName { get; set; }
    }
}
