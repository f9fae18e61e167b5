/*
 * Tests the account service filters, its change event and the capture config against the database.
 * The filter tests insert a mix of accounts and compare ids after sorting, since load order is not
 * fixed. The event test waits on an AutoResetEvent, so each expected raise must arrive separately
 * within 5 s.
 */
using System;
using System.Linq;
using System.Threading;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Server.Config;
using Xunit;

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    public class AccountServiceTests : DatabaseTest
    {
        [Fact]
        public void LoadAllImapAndPopAccountFilters()
        {
            Guid activeUserId = NewUser();
            Guid onlineUserId = NewUser();
            Execute("insert into sessions (user_id) values (@p0)", onlineUserId);
            // Expected in: the active user's IMAP account, the userless POP account, and the
            // online user's server-only Exchange account. Left out: the Google account, the
            // inactive user's account, the online user's client-downloading POP account, and the
            // account with downloads off.
            Account imap = Insert(NewAccount(activeUserId, AccountType.Imap, folders: "INBOX"));
            Account userless = Insert(NewAccount(Guid.Empty, AccountType.Pop3));
            Account onlineServerOnly = Insert(NewAccount(onlineUserId, AccountType.Exchange, downloadEmailFromClient: false));
            Insert(NewAccount(activeUserId, AccountType.GoogleApi));
            Insert(NewAccount(NewUser(false), AccountType.Pop3));
            Insert(NewAccount(onlineUserId, AccountType.Pop3));
            Insert(NewAccount(activeUserId, AccountType.Imap, downloadEmail: false));

            var accountService = new AccountService(new AccountDao());
            Assert.Equal(new[] { imap.Id, userless.Id, onlineServerOnly.Id }.OrderBy(e => e),
                accountService.LoadAllImapAndPopAccount().Select(e => e.Id).OrderBy(e => e));
        }

        [Fact]
        public void LoadAllGoogleSyncAccountDropsRemovedOnly()
        {
            // Only the removed flag drops a Google account; an inactive user and downloads off
            // still leave it in, and the IMAP account is not a Google one.
            Account google = Insert(NewAccount(NewUser(false), AccountType.GoogleApi, downloadEmail: false));
            Insert(NewAccount(Guid.Empty, AccountType.GoogleApi, isRemoved: true));
            Insert(NewAccount(Guid.Empty, AccountType.Imap));

            Assert.Equal(google.Id, new AccountService(new AccountDao()).LoadAllGoogleSyncAccount().Single().Id);
        }

        [Fact]
        public void BufferedEventOnSessionAndAccountChanges()
        {
            Account account = Insert(NewAccount(Guid.Empty, AccountType.Imap));
            var accountService = new AccountService(new AccountDao());
            var raised = new AutoResetEvent(false);
            accountService.BufferedEvent += (sender, e) => raised.Set();
            // Gives the listener threads time to run their listen commands, since a notice sent
            // before that is not delivered.
            Thread.Sleep(1000);

            Execute("insert into sessions (user_id) values (@p0)", Guid.NewGuid());
            Assert.True(raised.WaitOne(5000));
            Execute("update accounts set is_removed = true where id = @p0", account.Id);
            Assert.True(raised.WaitOne(5000));
        }
    }

    public class EmailCaptureConfigTests : DatabaseTest
    {
        [Fact]
        public void WorkerLimitsAreReadOnEachGet()
        {
            var config = new EmailCaptureConfig(new EmailCaptureServerConfiguration(), new LocalAppSettingsDao());
            Assert.Equal("mail", config.MailFolder);
            Assert.Equal(2, config.MaxInboxWorker);

            // The same config object then reports the new values, showing that each get reads the
            // table again.
            Execute("update local_app_settings set max_inbox_email_capture_worker = 5, max_other_email_capture_worker = 3");
            Assert.Equal(5, config.MaxInboxWorker);
            Assert.Equal(3, config.MaxOtherWorker);
        }
    }
}
