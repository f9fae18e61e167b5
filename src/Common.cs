using System.Collections.Generic;
using PELDEBEX.ServerCluster.Email.Capture;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// Account lists for the capture workers.
    /// </summary>
    public interface IAccountService
    {
        IList<Account> LoadAllImapAndPopAccount();
        IList<Account> LoadAllGoogleSyncAccount();
    }
}
