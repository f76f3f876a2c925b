/*
 * A list of User objects with lookups by id, by address and by URI, each returning the first match
 * in list order or null. Disposing the list disposes every user and then empties it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync
{
	[Serializable]
	public class UserList : List<User>, IDisposable
	{
		internal User FindUserById(string id)
		{
			foreach (User u in this)
			{
				if (id == u.Id)
				{
					return u;
				}
			}
			return null;
		}

		/// <summary>
		/// Each user is checked on ForwardAddress and then FromAddress, case-insensitively, before
		/// the next user is tried. Only if the raw text matches nobody is it passed through
		/// Helper.MakeAddress and the scan repeated.
		/// </summary>
		internal User FindUserByAddress(string address)
		{
			// search for full match
			foreach (User u in this)
			{
				if (string.Compare(address, u.ForwardAddress, true) == 0)
				{
					return u;
				}
				if (string.Compare(address, u.FromAddress, true) == 0)
				{
					return u;
				}
			}

			// check with helper pre-process first
			address = Helper.MakeAddress(address);

			// search for full match
			foreach (User u in this)
			{
				if (string.Compare(address, u.ForwardAddress, true) == 0)
				{
					return u;
				}
				if (string.Compare(address, u.FromAddress, true) == 0)
				{
					return u;
				}
			}

			return null;
		}

		internal User FindUserByUri(string uri)
		{
			// search for full match
			foreach (User u in this)
			{
				if (string.Compare(uri, u.Uri, true) == 0)
				{
					return u;
				}
			}

			// check with helper pre-process first
			uri = Helper.MakeAddress(uri);

			// search for full match
			foreach (User u in this)
			{
				if (string.Compare(uri, u.Uri, true) == 0)
				{
					return u;
				}
			}

			return null;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Users are disposed and then removed, so a second call finds an empty list.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			foreach (User u in this)
			{
				u.Dispose();
			}

			Clear();
		}

		/// <summary>
		/// Recounted on every read by calling GetEnabled on each user.
		/// </summary>
		internal int EnabledCount
		{
			get
			{
				int	Count = 0;
				foreach (User u in this)
				{
					if (u.GetEnabled() == true)
					{
						Count++;
					}
				}
				return Count;
			}
		}
	}
}
