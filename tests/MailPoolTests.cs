/*
 * Runs the mail pool against the database. The tests cover client and server checkout, the
 * server's current download, captured mail storage, and the monitor that loads accounts into the
 * pool. Each test gets a fresh pool from the field initializer, because xUnit makes a new instance
 * per test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Server.Config;
using Xunit;

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    public class MailPoolTests : DatabaseTest
    {
        private readonly MailPool m_mailPool = new MailPool(new EmailCaptureDao(), new EmailCaptureFolderDao(), new SessionDao(), new LocalAppSettingsDao());

        [Fact]
        public void UpdateEmailAccountAndClientCheckOut()
        {
            Guid userId = Guid.NewGuid();
            Account pop = NewAccount(userId, AccountType.Pop3);
            Account imap = NewAccount(userId, AccountType.Imap, folders: new[] { "inbox", "sent" });
            // The expected result below shows the Exchange account's folder staying out, while the
            // POP account gives a folder named "pop" without any sync folder.
            m_mailPool.UpdateEmailAccount(new[] { pop, imap, NewAccount(userId, AccountType.Exchange, folders: "inbox") });

            IList<AccountLong> folders = m_mailPool.CheckOut(userId, false);
            Assert.Equal(new[] { "inbox", "pop", "sent" }, folders.Select(e => e.FolderName).OrderBy(e => e));
            Assert.Equal(3, Count("email_capture_folders"));
            // A second client checkout returns nothing, as all three folders are now held.
            Assert.Empty(m_mailPool.CheckOut(userId, false));

            // Checking one folder back in makes exactly that folder available again.
            m_mailPool.CheckIn(folders[0].EmailCaptureFolderId);
            Assert.Equal(folders[0].EmailCaptureFolderId, m_mailPool.CheckOut(userId, false).Single().EmailCaptureFolderId);

            // The IMAP inbox, marked as the server's current download, stays out even of a forced
            // checkout; after the reset all three come back.
            m_mailPool.SetCurrentServerDownload(imap.EmailAddress, "inbox");
            Assert.Equal(new[] { "pop", "sent" }, m_mailPool.CheckOut(userId, true).Select(e => e.FolderName).OrderBy(e => e));
            m_mailPool.ResetCurrentServerDownload();
            Assert.Equal(3, m_mailPool.CheckOut(userId, true).Count);

            // Updating with only the POP account drops the IMAP folders from the pool.
            m_mailPool.UpdateEmailAccount(new[] { pop });
            Assert.Equal("pop", m_mailPool.CheckOut(userId, true).Single().FolderName);
        }

        [Fact]
        public void ServerCheckOutSkipsOnlineClients()
        {
            // With server download off, the server checkout returns nothing.
            Execute("update local_app_settings set download_email_from_server = false");
            Guid onlineUserId = Guid.NewGuid();
            Account online = NewAccount(onlineUserId, AccountType.Pop3);
            Account offline = NewAccount(Guid.NewGuid(), AccountType.Pop3);
            m_mailPool.UpdateEmailAccount(new[] { online, offline });
            Assert.Empty(m_mailPool.CheckOut());

            // Two session rows for the same user; the test expects that user to count as online.
            Execute("update local_app_settings set download_email_from_server = true; insert into sessions (user_id) values (@p0), (@p0)", onlineUserId);
            m_mailPool.CheckOut(offline.UserId, false);
            m_mailPool.UpdateEmailAccount(new[] { online, offline });
            Assert.True(m_mailPool.CheckOutByClient(offline.EmailAddress, null));
            // The server checkout returns only the offline user's account and leaves the online
            // user's account to its client.
            Assert.Equal(offline.EmailAddress, m_mailPool.CheckOut().Single().Account.EmailAddress);
            // Once the server holds the folder, CheckOutByClient for it returns false.
            Assert.False(m_mailPool.CheckOutByClient(offline.EmailAddress, null));
            m_mailPool.CheckOut(onlineUserId, false);
            Assert.True(m_mailPool.CheckOutByClient(online.EmailAddress, null));
        }

        [Fact]
        public void CapturedMailsAndFolders()
        {
            EmailCaptureFolder folder = m_mailPool.Save(new EmailCaptureFolder { EmailAddress = "a@example.com", FolderName = "INBOX" });
            // Saving the same address and folder name again is expected to return the first
            // folder's Id.
            Assert.Equal(folder.Id, m_mailPool.Save(new EmailCaptureFolder { EmailAddress = "a@example.com", FolderName = "INBOX" }).Id);

            EmailCapture first = m_mailPool.Update(new EmailCapture { EmailCaptureFolderId = folder.Id, Uid = "1" });
            m_mailPool.Update(new[] { new EmailCapture { EmailCaptureFolderId = folder.Id, Uid = "2" } });
            Assert.Equal(2, m_mailPool.LoadAllEmailCapture(folder.Id).Count);

            // Taken before Delete, so the removed row, stamped later, is newer than this time and
            // shows up in the by-time load.
            DateTime lastSyncTime = DateTime.UtcNow;
            first.IsRemoved = true;
            // The plain load then hides the removed row, while the by-time load still returns it
            // with its flag set.
            m_mailPool.Delete(new[] { first });
            Assert.Equal("2", m_mailPool.LoadAllEmailCapture(folder.Id).Single().Uid);
            Assert.True(m_mailPool.LoadAllEmailCapture(folder.Id, lastSyncTime).Single().IsRemoved);
        }

        [Fact]
        public void MonitorLoadsAccountsOfExistingUsers()
        {
            Guid userId = NewUser(false);
            Guid goneUserId = Guid.NewGuid();
            // There are three POP accounts: one of an inactive user, one with no user, and one
            // whose user has no users row. Only the last is expected to stay out of the pool.
            Insert(NewAccount(userId, AccountType.Pop3));
            Insert(NewAccount(Guid.Empty, AccountType.Pop3));
            Insert(NewAccount(goneUserId, AccountType.Pop3));
            var monitor = new MailPoolMonitor(new AccountDao(), m_mailPool);

            monitor.Start();
            // The monitor loads in the background, so the test polls for up to 10 s.
            Assert.True(SpinWait.SpinUntil(() => m_mailPool.CheckOut(userId, false).Count == 1, 10000));
            Assert.Single(m_mailPool.CheckOut(Guid.Empty, false));
            Assert.Empty(m_mailPool.CheckOut(goneUserId, false));

            monitor.Stop();
            // The private thread is read by reflection to check that Stop lets it end within 5 s.
            var thread = (Thread) typeof(MailPoolMonitor).GetField("m_monitorThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);
            Assert.True(thread.Join(5000));
        }
    }
}
