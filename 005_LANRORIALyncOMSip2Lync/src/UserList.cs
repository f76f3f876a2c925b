/*
 * A list of User objects with first-match lookups by id, forwarding or sender address, and URI,
 * plus a count of enabled users. The address and URI lookups make two passes: a case-insensitive
 * match on the string as given, then another after Helper.MakeAddress rewrites it. Lookups return
 * null when nothing matches. Disposing disposes every user and then empties the list.
 */
using System;
using System.Collections.Generic;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync
{
    [Serializable]
    public class UserList : List<User>, IDisposable
    {
        #region methods

        /// <summary>
        /// Uses string ==, so the match is case-sensitive.
        /// </summary>
        internal User FindUserById(string id)
        {
            foreach (User user in this)
            {
                if (id == user.Id)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// For each user, ForwardAddress is checked before FromAddress, and list order decides
        /// between users. The rewritten address is tried only after the raw pass finds nothing.
        /// </summary>
        internal User FindUserByAddress(string address)
        {
            foreach (User user in this)
            {
                if (string.Compare(address, user.ForwardAddress, true) == 0)
                    return user;
                if (string.Compare(address, user.FromAddress, true) == 0)
                    return user;
            }
            address = Helper.MakeAddress(address);
            foreach (User user in this)
            {
                if (string.Compare(address, user.ForwardAddress, true) == 0)
                    return user;
                if (string.Compare(address, user.FromAddress, true) == 0)
                    return user;
            }
            return null;
        }

        internal User FindUserByUri(string uri)
        {
            foreach (User user in this)
            {
                if (string.Compare(uri, user.Uri, true) == 0)
                    return user;
            }

            uri = Helper.MakeAddress(uri);
            foreach (User user in this)
            {
                if (string.Compare(uri, user.Uri, true) == 0)
                    return user;
            }
            return null;
        }
        #endregion

        #region Destructor and disposal methods
        #region Dispose Properties and Methods

        // Dispose() calls Dispose(true)
        public void Dispose()
        {
            Dispose(true);
        }

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing)
        {
            // Clear runs after the users are disposed, so a second Dispose finds an empty list and
            // disposes no user twice.
            foreach (User customer in this)
            {
                customer.Dispose();
            }
            Clear();
        }
        #endregion
        #endregion

        #region properties

        /// <summary>
        /// Walks the whole list on every read and counts users whose GetEnabled returns true.
        /// </summary>
        internal int EnabledCount
        {
            get
            {
                int count = 0;
                foreach (User user in this)
                {
                    if (user.GetEnabled() == true)
                        ++count;
                }
                return count;
            }
        }
        #endregion
    }
}
