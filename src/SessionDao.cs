/*
 * Turns each session row into its user id for MailPool's online check; a user with several
 * sessions appears more than once, which MailPool's set collapses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Session;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class SessionDao : ISessionDao
    {
        #region ISessionDao Members

        public IList<Guid> LoadAllOnlineUsers()
        {
            using (Access access = Access.NewAccess(""))
            {
                return SessionOps.ReadAll(access).Select(e => e.UserId).ToList();
            }
        }

        #endregion
    }
}
