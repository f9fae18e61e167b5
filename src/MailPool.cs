/*
 * Keeps an in-memory table of mail folders to capture, keyed by capture folder id, and hands each
 * folder either to a user's client or to the server so that one side downloads it at a time.
 * UpdateEmailAccount rebuilds that table from the account list, creating folder records when
 * needed and dropping folders that are gone. CheckOut(userId, force) claims a user's
 * client-downloadable folders. CheckOut() claims folders for the server when server download is on
 * and the owner is offline or client download is off. CheckIn releases a claim, and
 * SetCurrentServerDownload marks the folder the server is fetching so that a forced user checkout
 * skips it. All table and claim state sits behind one lock, and online users are cached for a
 * minute through the session DAO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Server.Config;

// ReSharper disable TooWideLocalVariableScope

namespace PELDEBEX.ServerCluster.Email.Capture
{
    // Lóp nay nếu tạo nhiều thể hiện thì sẽ không thống nhất dữ liệu CheckOut, CheckIn
    /// <summary>
    /// Checked-out state lives in this instance's dictionaries, so every client and the server
    /// must share one instance for CheckOut and CheckIn to agree.
    /// </summary>
    public class MailPool : MarshalByRefObject, IMailPool, IMailPoolServer
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Map của emailCaptureFolderId, can lock truoc khi dung
        private readonly IDictionary<Guid, bool> m_checkOutList = new Dictionary<Guid, bool>();

        // Map emailCaptureFolderId, AccountLong
        private readonly IDictionary<Guid, AccountLong> m_emailAccountTable = new Dictionary<Guid, AccountLong>();

        // Doi tuong chi dung de lock
        private readonly object m_lockObj = new object();

        private readonly IEmailCaptureDao m_emailCaptureDao;
        private readonly IEmailCaptureFolderDao m_emailCaptureFolderDao;
        private readonly ILocalAppSettingsDao m_localAppSettingsDao;
        /// <summary>
        /// Static, so every MailPool instance in the process serializes on this lock, while the
        /// dictionaries it guards still belong to each instance; CheckIn, both CheckOut overloads,
        /// the address lookups and UpdateEmailAccount all take it.
        /// </summary>
        private static readonly object m_checkOutLock = new object();
        // Folder mail đang được server download lên
        private Guid m_currentServerDownloadEmailCaptureFolderId;
        /// <summary>
        /// Starts at MinValue so that the first IsAvailable call always loads sessions; after that
        /// it holds the UTC time of the last load.
        /// </summary>
        private DateTime m_lastCheck = DateTime.MinValue;

        /// <summary>
        /// Used as a set of user ids that had a session at the last load; every value is true.
        /// </summary>
        private readonly IDictionary<Guid, bool> m_onlineUsers = new Dictionary<Guid, bool>();
        private readonly ISessionDao m_sessionDao;

        public MailPool(IEmailCaptureDao emailCaptureDao, IEmailCaptureFolderDao emailCaptureFolderDao, ISessionDao sessionDao,
            ILocalAppSettingsDao localAppSettingsDao)
        {
            m_emailCaptureDao = emailCaptureDao;
            m_emailCaptureFolderDao = emailCaptureFolderDao;
            m_sessionDao = sessionDao;
            m_localAppSettingsDao = localAppSettingsDao;
        }

        #region Implementation of IMailPool

        /// <summary>
        /// Read from local settings on every access, so the server CheckOut reads it again for each
        /// account in its loop.
        /// </summary>
        public bool DownloadEmailFromServer
        {
            get { return m_localAppSettingsDao.DownloadEmailFromServer; }
        }

        public void CheckIn(Guid emailCaptureFolderId)
        {
            // An empty id is ignored, and an id never checked out is left alone rather than added
            // to the map.
            if (emailCaptureFolderId == Guid.Empty)
                return;

            // Check ra khoi Lock
            lock (m_checkOutLock)
            {
                if (m_checkOutList.ContainsKey(emailCaptureFolderId))
                {
                    // Only the flag is cleared and CheckOutUserId stays as it was, so
                    // CheckOutByClient keeps reporting the folder as user-held until some CheckOut
                    // reassigns it.
                    m_checkOutList[emailCaptureFolderId] = false;
                }
            }
        }

        public EmailCapture Update(EmailCapture emailCapture)
        {
            // Luu EmailCapture
            return m_emailCaptureDao.Sync(emailCapture);
        }

        public void Update(IList<EmailCapture> emailCaptureList)
        {
            m_emailCaptureDao.Sync(emailCaptureList);
        }

        // Check out mailbox cho user
        public IList<AccountLong> CheckOut(Guid userId, bool forceCheckOutAll)
        {
            IList<AccountLong> checkOutAccountList = new List<AccountLong>();

            // CheckOut tất cả để mail đến tất cả các client
            lock (m_checkOutLock)
            {
                foreach (AccountLong accountLong in m_emailAccountTable.Values)
                {
                    if (accountLong.UserId != userId || !accountLong.Account.DownloadEmailFromClient)
                        continue;

                    // Each folder falls into one of three cases: if it was never claimed it is
                    // added with flag true, if it was released it is claimed, and if it is already
                    // claimed it is returned again only when forced. For example, with A released,
                    // B claimed and C new, a non-forced call returns A and C, and a forced call
                    // also returns B unless B is the server's current download.
                    if (m_checkOutList.ContainsKey(accountLong.EmailCaptureFolderId))
                    {
                        if (!m_checkOutList[accountLong.EmailCaptureFolderId])
                        {
                            m_checkOutList[accountLong.EmailCaptureFolderId] = true;
                            accountLong.CheckOutUserId = userId;
                            checkOutAccountList.Add(accountLong);
                        }
                        else if (forceCheckOutAll &&
                                 m_currentServerDownloadEmailCaptureFolderId != accountLong.EmailCaptureFolderId)
                        {
                            // A forced checkout leaves the flag true and takes the folder from
                            // whoever held it, the server included, but never the folder named by
                            // SetCurrentServerDownload.
                            accountLong.CheckOutUserId = userId;
                            checkOutAccountList.Add(accountLong);
                        }
                    }
                    else
                    {
                        accountLong.CheckOutUserId = userId;
                        checkOutAccountList.Add(accountLong);
                        m_checkOutList.Add(accountLong.EmailCaptureFolderId, true);
                    }
                }
            }

            return checkOutAccountList;
        }

        // Check out mailbox cho server
        public IList<AccountLong> CheckOut()
        {
            IList<AccountLong> checkOutAccountList = new List<AccountLong>();
            // CheckOut tất cả để mail đến tất cả các client
            lock (m_checkOutLock)
            {
                foreach (AccountLong accountLong in m_emailAccountTable.Values)
                {
                    // The server claims a folder only if server download is enabled and either the
                    // owner has no session in IsAvailable's cache or the account disallows client
                    // download. An online owner with client download on keeps the folder.
                    if (DownloadEmailFromServer && (!IsAvailable(accountLong.UserId) || !accountLong.Account.DownloadEmailFromClient))
                    {
                        if (m_checkOutList.ContainsKey(accountLong.EmailCaptureFolderId))
                        {
                            // A released folder, or one held by a user, is taken over by the
                            // server. A folder the server already holds (flag true, empty
                            // CheckOutUserId) is skipped, so repeated calls return it once until
                            // CheckIn.
                            if (!m_checkOutList[accountLong.EmailCaptureFolderId] ||
                                accountLong.CheckOutUserId != Guid.Empty)
                            {
                                m_checkOutList[accountLong.EmailCaptureFolderId] = true;
                                // Guid.Empty as CheckOutUserId marks the server as holder, which
                                // CheckOutByClient reports as not client-held.
                                accountLong.CheckOutUserId = Guid.Empty;
                                checkOutAccountList.Add(accountLong);
                            }
                        }
                        else
                        {
                            accountLong.CheckOutUserId = Guid.Empty;
                            checkOutAccountList.Add(accountLong);
                            m_checkOutList.Add(accountLong.EmailCaptureFolderId, true);
                        }
                    }
                }
            }

            return checkOutAccountList;
        }

        public IList<EmailCapture> LoadAllEmailCapture(Guid emailCaptureFolderId, DateTime lastSyncTime)
        {
            return m_emailCaptureDao.LoadAll(emailCaptureFolderId, lastSyncTime);
        }

        public IList<EmailCapture> LoadAllEmailCapture(Guid emailCaptureFolderId)
        {
            return m_emailCaptureDao.LoadAll(emailCaptureFolderId);
        }

        public EmailCaptureFolder Save(EmailCaptureFolder emailCaptureFolder)
        {
            // Looks up the record by address and folder name. An existing record is returned as it
            // is and the argument is not saved, so the result can differ from what was passed in.
            var folder = m_emailCaptureFolderDao.Get(emailCaptureFolder.EmailAddress, emailCaptureFolder.FolderName);

            if (folder == null)
            {
                emailCaptureFolder = m_emailCaptureFolderDao.Save(emailCaptureFolder);
                return emailCaptureFolder;
            }
            else
                return folder;
        }

        // Client download mail từ IMAP
        public bool CheckOutByClient(string emailAddress, string folderName)
        {
            // A null folder name means a POP3 mailbox, matching the "pop" name that
            // UpdateEmailAccount gives POP3 entries.
            string name = folderName ?? "pop";

            // Check ra khoi Lock
            lock (m_checkOutLock)
            {
                foreach (AccountLong accountLong in m_emailAccountTable.Values)
                {
                    // Address and folder name are compared case-insensitively through ToLower, and
                    // the first match decides; true means a user, not the server, holds the
                    // folder.
                    if (accountLong.Account.EmailAddress.ToLower() == emailAddress.ToLower() &&
                        accountLong.FolderName.ToLower() == name.ToLower())
                        return accountLong.CheckOutUserId != Guid.Empty;
                }

                // A mailbox that is not in the table reports false.
                return false;
            }
        }

        public void SetCurrentServerDownload(string emailAddress, string folderName)
        {
            string name = folderName ?? "pop";

            // Check ra khoi Lock
            lock (m_checkOutLock)
            {
                foreach (AccountLong accountLong in m_emailAccountTable.Values)
                {
                    // Each match overwrites the field, so the last match wins; with no match the
                    // previously set folder id stays in place.
                    if (accountLong.Account.EmailAddress.ToLower() == emailAddress.ToLower() &&
                        accountLong.FolderName.ToLower() == name.ToLower())
                        m_currentServerDownloadEmailCaptureFolderId = accountLong.EmailCaptureFolderId;
                }
            }
        }

        // Không có server nào đang được download
        public void ResetCurrentServerDownload()
        {
            // Check ra khoi Lock
            lock (m_checkOutLock)
            {
                // Clearing the field lets a forced user CheckOut include every held folder again.
                m_currentServerDownloadEmailCaptureFolderId = Guid.Empty;
            }
        }

        public void Delete(IList<EmailCapture> emailCaptureList)
        {
            m_emailCaptureDao.Sync(emailCaptureList);
        }

        #endregion

        #region IMailPoolServer Members

        public void UpdateEmailAccount(IList<Account> emailAccounts)
        {
            lock (m_checkOutLock)
            {
                // Collects the folder ids seen in this call, and any id in the live table but not
                // here is dropped afterwards.
                var emailAccountTable = new Dictionary<Guid, AccountLong>();

                string folderName;
                foreach (Account account in emailAccounts)
                {
                    // Only Pop3, NoSync and Imap accounts are captured.
                    if (account.Type != AccountType.Pop3
                        && account.Type != AccountType.NoSync
                        && account.Type != AccountType.Imap)
                    {
                        continue;
                    }

                    // A POP3 account maps to a single folder named "pop"; any other protocol gets
                    // one entry per sync folder path, so an account with no sync folders adds
                    // nothing.
                    if (account.IncomingServer.Protocol == MailProtocol.POP3)
                    {
                        folderName = "pop";
                        UpdateEmailAccount(emailAccountTable, account, folderName);
                    }
                    else
                    {
                        foreach (Folder folder in account.EmailSyncFolders)
                        {
                            folderName = folder.Path;
                            UpdateEmailAccount(emailAccountTable, account, folderName);
                        }
                    }
                }

                // Xử lý mailbox bị xóa
                IList<AccountLong> deleteList = new List<AccountLong>(m_emailAccountTable.Values);
                // Loops over a copy because removing from m_emailAccountTable while enumerating
                // its Values would throw.
                foreach (AccountLong accountLong in deleteList)
                {
                    if (!emailAccountTable.ContainsKey(accountLong.EmailCaptureFolderId))
                    {
                        // The claim flag is dropped too, so a mailbox that is added back later
                        // starts as never claimed.
                        m_checkOutList.Remove(accountLong.EmailCaptureFolderId);
                        m_emailAccountTable.Remove(accountLong.EmailCaptureFolderId);
                    }
                }
            }
        }

        #endregion

        // EmailAccountTable chỉ chứa các folder mail cần download và đưa vào Search
        private void UpdateEmailAccount(IDictionary<Guid, AccountLong> emailAccountTable, Account account,
            string folderName)
        {
            // Tìm kiếm folder mail nếu không có sẽ tạo mới
            EmailCaptureFolder emailCaptureFolder = m_emailCaptureFolderDao.Get(account.EmailAddress, folderName);
            // A missing folder record is created so that every entry has a stored id to key on.
            if (emailCaptureFolder == null)
            {
                emailCaptureFolder = new EmailCaptureFolder {EmailAddress = account.EmailAddress, FolderName = folderName};
                emailCaptureFolder = m_emailCaptureFolderDao.Save(emailCaptureFolder);
            }
            // A refresh carries over which user holds the folder, so the server can still reclaim
            // it from a user who goes offline.
            var emailAccount = new AccountLong(emailCaptureFolder.Id, account, folderName);

            // The claim flag in m_checkOutList uses the same id and is not touched here, so a
            // refresh keeps existing claims.
            if (m_emailAccountTable.ContainsKey(emailCaptureFolder.Id))
            {
                emailAccount.CheckOutUserId = m_emailAccountTable[emailCaptureFolder.Id].CheckOutUserId;
                m_emailAccountTable[emailCaptureFolder.Id] = emailAccount;
            }
            else
                m_emailAccountTable.Add(emailCaptureFolder.Id, emailAccount);

            // Add throws on a repeated folder id, for example the same account listed twice or two
            // sync folders with one path. The exception then skips the caller's removal step, and
            // entries handled before it stay written to the live table.
            emailAccountTable.Add(emailCaptureFolder.Id, emailAccount);
        }

        private bool IsAvailable(Guid userId)
        {
            try
            {
                // This lock object guards only the session cache refresh, and the callers here
                // already hold m_checkOutLock.
                using (TimedLock.Lock(m_lockObj))
                {
                    // Check active session
                    if (m_lastCheck.AddMinutes(1) < DateTime.UtcNow)
                    {
                        IList<Guid> onlineUsers = m_sessionDao.LoadAllOnlineUsers();
                        m_onlineUsers.Clear();
                        foreach (Guid onlineUser in onlineUsers)
                        {
                            m_onlineUsers[onlineUser] = true;
                        }
                        m_lastCheck = DateTime.UtcNow;
                    }
                }

                return m_onlineUsers.ContainsKey(userId);
            }
            catch (Exception exp)
            {
                // Any exception, from the lock or from the session load, is logged and answered
                // with false. The user then counts as offline, and the server may claim their
                // folders.
                m_logger.Error("Error on check client is avaible", exp);
            }

            return false;
        }

        /// <summary>
        /// Returning null gives the remoting object no lease, so it stays alive for the life of the
        /// process instead of expiring after the default lease.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
