/*
 * Runs a background thread that, once a minute, loads every email account, drops those whose owner
 * is no longer in the user table, and passes the rest to IMailPoolServer.UpdateEmailAccount so the
 * pool's folder table follows the database. An error in a pass is logged, and the loop sleeps and
 * tries again; Stop only has a thread to abort after Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;

// ReSharper disable TooWideLocalVariableScope

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class MailPoolMonitor : IMonitor
    {
        public MailPoolMonitor(IAccountDao accountDao, IMailPoolServer mailPoolServer)
        {
            m_accountDao = accountDao;
            m_mailPoolServer = mailPoolServer;
        }

        #region Implementation of IMonitor

        public void Start()
        {
            m_monitorThread = new Thread(StartThread)
                {Name = "Mail Pool Monitor", IsBackground = true};
            m_monitorThread.Start();
        }

        private void StartThread()
        {
            while (true)
            {
                try
                {
                    IList<Account> accounts;
                    accounts = m_accountDao.LoadAll();

                    // Remove ảo
                    IList<UserShort> userShorts;
                    using (Access access = Access.NewAccess("MailPoolMonitor"))
                    {
                        userShorts = UserOps.ReadAll(access);
                    }
                    // Accounts with an empty UserId are always kept. Others stay only if a user
                    // with that id exists, so a deleted user's accounts leave the pool on the next
                    // pass.
                    accounts = accounts.Where(e => e.UserId == Guid.Empty || userShorts.Any(u => u.Id == e.UserId)).ToList();

                    m_mailPoolServer.UpdateEmailAccount(accounts);
                }
                catch (Exception exp)
                {
                    m_logger.Error("Error on load email account", exp);
                }

                // Waits a full minute after each pass, whether it succeeded or failed.
                Thread.Sleep(1000*60);
            }
        }

        public void Stop()
        {
            if (m_monitorThread != null && m_monitorThread.IsAlive)
                m_monitorThread.Abort();
        }

        #endregion

        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IAccountDao m_accountDao;
        private readonly IMailPoolServer m_mailPoolServer;
        private Thread m_monitorThread;
    }
}
