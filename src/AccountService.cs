/*
 * Supplies the account lists that email capture polls and turns changes in stored accounts or user
 * sessions into one buffered event. The constructor wires both change sources to OnChanged, which
 * raises BufferedEvent with empty arguments. LoadAllImapAndPopAccount combines the account store
 * with the user list and the online sessions and then filters. LoadAllGoogleSyncAccount queries
 * the store alone.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Session;

#endregion

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class AccountService : IAccountService, IBufferedEventSource
    {
        private readonly IAccountDao m_accountDao;

        public AccountService(IAccountDao accountDao)
        {
            m_accountDao = accountDao;
            m_accountDao.Changed += OnChanged;
            // Session changes matter because a user's online state decides which
            // client-downloading accounts LoadAllImapAndPopAccount returns.
            SessionOps.Changed += OnChanged;
        }

        private void RaiseBufferedEvent()
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot cause a null reference.
            EventHandler handler = BufferedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public IList<Account> LoadAllImapAndPopAccount()
        {
            // Initialize return value
            IList<Account> accounts = m_accountDao.LoadAll();

            // Get a list of all active users
            IList<AccountType> accountTypes = new List<AccountType> { AccountType.Imap, AccountType.Pop3, AccountType.Exchange };
            IList<Guid> userIds;
            IList<Guid> onlineUserIds;
            using (var access = Access.NewAccess(EAP7NV0gZT660trS1x.pcnx81Bm4j3fu0jMkp.uVuswSdLg(0)))
            {
                IList<UserShort> userHeads = UserOps.ReadAll(access, false);
                userIds = userHeads.Select(x => x.Id).ToList();
                onlineUserIds = SessionOps.ReadAll(access).Select(x => x.UserId).ToList();                
            }
            // Accounts whose UserId is Guid.Empty belong to no user, so adding it lets them pass
            // the active-user filter.
            userIds.Add(Guid.Empty);

            // Filter out all accounts of non active users and accounts of other types
            accounts = accounts.Where(e => accountTypes.Any(type => type == e.Type) && userIds.Any(id => id == e.UserId)).ToList();

            // Filter out all accounts with conflicting DownloadEmailFromClient = true if user is online
            accounts = accounts.Where(e => !onlineUserIds.Contains(e.UserId) || !e.DownloadEmailFromClient).ToList();

            // Filter out all account with DownloadEmail = false
            accounts = accounts.Where(e => e.DownloadEmail).ToList();

            // For example, an IMAP account with DownloadEmailFromClient true is dropped while its
            // user is online and kept once they go offline. A Pop3 account with DownloadEmail
            // false is dropped either way.
            return accounts;
        }

        public IList<Account> LoadAllGoogleSyncAccount()
        {
            // Unlike the IMAP loader, this applies no user or session filter, only the type and
            // removal flag.
            return m_accountDao.GetQuery().Where(e => e.Type == AccountType.GoogleApi && !e.IsRemoved).ToList();
        }

        private void OnChanged(object sender, EventArgs e)
        {
            RaiseBufferedEvent();
        }

        #region IBufferedEventSource Members

        public event EventHandler BufferedEvent;

        #endregion
    }
}
