/*
 * Lets the monitor replace the pool's set of captured email accounts.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public interface IMailPoolServer
    {
        void UpdateEmailAccount(IList<Account> emailAccounts);
    }
}
