/*
 * Base for database tests. xUnit builds a new instance per test, so each test starts from emptied
 * tables and reset local settings. Helpers insert users, accounts and their sync folders with
 * positional values, and count rows. Parallel runs are off for the assembly because every test
 * truncates the same shared database.
 */
using System;
using System.Linq;
using PELDEBEX.ServerCluster.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    /// <summary>
    /// Starts each test from emptied tables and writes rows as the programs beside this one do.
    /// </summary>
    public abstract class DatabaseTest
    {
        protected DatabaseTest()
        {
            // Truncate leaves local_app_settings alone, so its row is reset by an update instead;
            // the config tests start from these values of 2.
            Execute("truncate users, sessions, accounts, account_sync_folders, email_captures, email_capture_folders; " +
                    "update local_app_settings set download_email_from_server = true, max_inbox_email_capture_worker = 2, max_other_email_capture_worker = 2");
        }

        protected static void Execute(string sql, params object[] values)
        {
            using (Access access = Access.NewAccess("Tests"))
            {
                access.Execute(sql, values);
            }
        }

        protected static long Count(string table)
        {
            using (Access access = Access.NewAccess("Tests"))
            {
                // count(*) comes back as a bigint, hence GetInt64 and the long return.
                return access.Read("select count(*) from " + table, r => r.GetInt64(0)).Single();
            }
        }

        protected static Guid NewUser(bool isActive = true)
        {
            Guid userId = Guid.NewGuid();
            // Values bind by position, so this relies on the users table holding id and then the
            // active flag.
            Execute("insert into users values (@p0, @p1)", userId, isActive);
            return userId;
        }

        protected static Account NewAccount(Guid userId, AccountType type, bool downloadEmail = true, bool downloadEmailFromClient = true,
            bool isRemoved = false, params string[] folders)
        {
            // The address is a random hex Guid, so accounts don't clash on address. The protocol
            // is POP3 only for Pop3 and IMAP for every other type, Exchange and GoogleApi
            // included.
            return new Account
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    Type = type,
                    EmailAddress = Guid.NewGuid().ToString("N") + "@example.com",
                    IncomingServer = new MailServer { Protocol = type == AccountType.Pop3 ? MailProtocol.POP3 : MailProtocol.IMAP },
                    EmailSyncFolders = folders.Select(e => new Folder { Path = e }).ToList(),
                    DownloadEmail = downloadEmail,
                    DownloadEmailFromClient = downloadEmailFromClient,
                    IsRemoved = isRemoved
                };
        }

        protected static Account Insert(Account account)
        {
            // Enums are written as their names, which AccountDao parses back.
            Execute("insert into accounts values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", account.Id, account.UserId, account.Type.ToString(),
                account.EmailAddress, account.IncomingServer.Protocol.ToString(), account.DownloadEmail, account.DownloadEmailFromClient, account.IsRemoved);
            foreach (Folder folder in account.EmailSyncFolders)
            {
                Execute("insert into account_sync_folders values (@p0, @p1)", account.Id, folder.Path);
            }
            return account;
        }
    }
}
