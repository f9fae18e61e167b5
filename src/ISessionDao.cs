using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public interface ISessionDao
    {
        IList<Guid> LoadAllOnlineUsers();
    }

    /// <summary>
    /// Callback reporting whether something is available.
    /// </summary>
    public delegate bool IsAvailable();
}
