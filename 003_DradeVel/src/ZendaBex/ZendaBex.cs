using foam_cswrapper;
using Independentsoft.Sip;
using NetFwTypeLib;
using System.Collections.Generic;
using System.Net.Sockets;

namespace ZendaBex
{
	public class NameValue
	{
		private string m_name;

		private string m_value;

		public string Name
		{
			get
			{
				return m_name;
			}

			set
			{
				m_name = value;
			}
		}

		public string Value
		{
			get
			{
				return m_value;
			}

			set
			{
				m_value = value;
			}
		}

		public NameValue(string nam, string val)
		{
			m_name = nam;
			m_value = val;
		}

		public override string ToString()
		{
			return string.Format("{0}={1}", m_name, m_value);
		}
	}

	/// <summary>
	/// Lets a cmdlet emit a whole set of pairs as one object.
	/// </summary>
	public class NameValueList : List<NameValue>
	{
		public NameValueList()
		{
		}
	}
}
