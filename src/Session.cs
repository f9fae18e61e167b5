using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.ServerCluster.Session
{
    public static class SessionOps
    {
        /// <summary>
        /// Listens on 'sessions' from the first time the type is used.
        /// </summary>
        static SessionOps()
        {
            Access.Listen("sessions", () => Changed?.Invoke(null, EventArgs.Empty));
        }

        public static event EventHandler Changed;

        /// <summary>
        /// One entry per sessions row.
        /// </summary>
        public static IList<SessionShort> ReadAll(Access access)
        {
            return access.Read("select user_id from sessions", r => new SessionShort { UserId = r.GetGuid(0) });
        }
    }
}
