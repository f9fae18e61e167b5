/*
 * User and session records that carry only the ids the database readers fill.
 */
using System;

namespace PELDEBEX.ServerCluster.Entity
{
    public class UserShort
    {
        public Guid Id { get; set; }
    }

    public class SessionShort
    {
        public Guid UserId { get; set; }
    }
}
