/*
 * Wraps Npgsql access to the ServerCluster database and builds the account loader on top of it.
 * Each Access opens a connection when it is built and closes it on Dispose, so callers wrap one
 * unit of work in a using block. Listen runs a background thread that keeps its own Access open
 * and blocks on server notices; AccountDao uses it to turn writes into its Changed event. UserOps
 * filters with a bound boolean instead of building different SQL.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using Npgsql;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Database
{
    public interface IAccountDao
    {
        IList<Account> LoadAll();
        IQueryable<Account> GetQuery();
        event EventHandler Changed;
    }

    /// <summary>
    /// One open connection to the "ServerCluster" database of the app's config; values are bound
    /// as @p0, @p1, ...
    /// </summary>
    public class Access : IDisposable
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly NpgsqlConnection m_connection;

        private Access(string name)
        {
            // The connection opens in the constructor, so when the server can't be reached
            // NewAccess throws and no Access is left to dispose.
            m_connection = new NpgsqlConnection(ConnectionString(name));
            m_connection.Open();
        }

        public static Access NewAccess(string name)
        {
            return new Access(name);
        }

        private static string ConnectionString(string name)
        {
            // The given name becomes the application name of the server session, which tags each
            // connection by its caller, e.g. "AccountDao" or "Listen accounts".
            var builder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ServerCluster"].ConnectionString);
            builder.ApplicationName = name;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Every row is copied into the list before the reader closes. So map must pull values out
        /// of the record, and the result stays usable after the Access is disposed.
        /// </summary>
        public IList<T> Read<T>(string sql, Func<IDataRecord, T> map, params object[] values)
        {
            var list = new List<T>();
            using (NpgsqlCommand command = NewCommand(sql, values))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(map(reader));
                }
            }
            return list;
        }

        public int Execute(string sql, params object[] values)
        {
            using (NpgsqlCommand command = NewCommand(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        private NpgsqlCommand NewCommand(string sql, object[] values)
        {
            var command = new NpgsqlCommand(sql, m_connection);
            for (int i = 0; i < values.Length; i++)
            {
                // The i-th value binds to @pi. For example, values (id, null) bind @p0 to id and
                // @p1 to DBNull, since a plain null can't be sent as a parameter value.
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// Calls back on each notice on the channel, from a background thread with its own
        /// connection; an error is logged and ends this listener only.
        /// </summary>
        public static void Listen(string channel, Action callback)
        {
            // The thread is a background thread, so its endless wait doesn't keep the process from
            // exiting.
            var thread = new Thread(() =>
                {
                    try
                    {
                        using (var access = new Access("Listen " + channel))
                        {
                            // The notice payload is dropped, so callers learn only that something
                            // changed, not what changed.
                            access.m_connection.Notification += (sender, e) => callback();
                            // The channel is put into the SQL text because LISTEN takes an
                            // identifier, which can't be a bound value.
                            access.Execute("listen " + channel);
                            while (true)
                            {
                                // Wait blocks until the server sends a notice and runs the
                                // handler. The loop has no exit, so only an exception or process
                                // exit ends it.
                                access.m_connection.Wait();
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        m_logger.Error("Error on listen to " + channel, exp);
                    }
                }) { Name = "Listen " + channel, IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }
    }

    public static class UserOps
    {
        /// <summary>
        /// All users, or only active ones when includeInactive is false.
        /// </summary>
        public static IList<UserShort> ReadAll(Access access, bool includeInactive = true)
        {
            // @p0 carries includeInactive. When it is true the where clause holds for every row;
            // when it is false only rows with is_active set pass.
            return access.Read("select id from users where @p0 or is_active", r => new UserShort { Id = r.GetGuid(0) }, includeInactive);
        }
    }

    public class AccountDao : IAccountDao
    {
        /// <summary>
        /// Raises Changed on each notice on 'accounts', sent when accounts or their sync folders
        /// are written.
        /// </summary>
        public AccountDao()
        {
            // Each AccountDao starts its own connection and thread here, and they run for the rest
            // of the process. Changed is read when a notice arrives, so handlers added later are
            // still called.
            Access.Listen("accounts", () => Changed?.Invoke(this, EventArgs.Empty));
        }

        #region IAccountDao Members

        /// <summary>
        /// Every account, removed ones too, each with its sync folders.
        /// </summary>
        public IList<Account> LoadAll()
        {
            using (Access access = Access.NewAccess("AccountDao"))
            {
                // All folders come from one query grouped by account id, which avoids a query per
                // account. An id with no folders gets an empty group.
                ILookup<Guid, Folder> folders = access.Read("select account_id, path from account_sync_folders",
                    r => new { AccountId = r.GetGuid(0), Folder = new Folder { Path = r.GetString(1) } }).ToLookup(e => e.AccountId, e => e.Folder);

                // The column order here must match the ordinals in the map below. Type and
                // protocol are read as enum member names.
                return access.Read("select id, user_id, type, email_address, protocol, download_email, download_email_from_client, is_removed from accounts",
                    r => new Account
                        {
                            Id = r.GetGuid(0),
                            UserId = r.GetGuid(1),
                            Type = (AccountType) Enum.Parse(typeof(AccountType), r.GetString(2)),
                            EmailAddress = r.GetString(3),
                            IncomingServer = new MailServer { Protocol = (MailProtocol) Enum.Parse(typeof(MailProtocol), r.GetString(4)) },
                            DownloadEmail = r.GetBoolean(5),
                            DownloadEmailFromClient = r.GetBoolean(6),
                            IsRemoved = r.GetBoolean(7),
                            EmailSyncFolders = folders[r.GetGuid(0)].ToList()
                        });
            }
        }

        /// <summary>
        /// Filtering over this runs in memory on the full LoadAll result; nothing is sent on to the
        /// database.
        /// </summary>
        public IQueryable<Account> GetQuery()
        {
            return LoadAll().AsQueryable();
        }

        public event EventHandler Changed;

        #endregion
    }
}
