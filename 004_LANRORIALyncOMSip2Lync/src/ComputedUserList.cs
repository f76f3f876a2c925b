using System;

namespace LANRORIA.Lync.OMSip2Lync
{
    /// <summary>
    /// The service's user list: it holds ComputedUsers, so its lookups return them.
    /// </summary>
    [Serializable]
    public class ComputedUserList : UserList
    {
        internal new ComputedUser FindUserById(string id) { return (ComputedUser)base.FindUserById(id); }
        internal new ComputedUser FindUserByAddress(string address) { return (ComputedUser)base.FindUserByAddress(address); }
        internal new ComputedUser FindUserByUri(string uri) { return (ComputedUser)base.FindUserByUri(uri); }
    }
}
