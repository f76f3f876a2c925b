/*
 * Manages inbound allow rules in the Windows Firewall through a COM policy object created with
 * each instance, naming every rule from the group string. Add methods look a rule up by name first
 * and create it only when the lookup throws FileNotFoundException, so repeated calls don't
 * duplicate a rule. Delete methods ignore a missing rule. Port rules and application rules use
 * different name formats, so a rule must be verified or deleted through the same kind of method
 * that added it.
 */
using System;
using System.Runtime.InteropServices;
using NetFwTypeLib;

namespace ZendaBex
{
	class Firewall : IDisposable
	{
		INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
		string group = "";
		/// <summary>
		/// FindFWRule returns null instead of rethrowing when a COMException carries this code.
		/// </summary>
		const int FirewallServiceNotStartedErrorCode = -2147023143;

		internal Firewall()
		{
		}
		internal Firewall(string arg_group)
		{
		    group = arg_group;
		}

		void AddFWRule(int port, NET_FW_IP_PROTOCOL_ protocol)
		{
			var fwRuleName = Name(port, protocol);
			// Only the FileNotFoundException path creates a rule; a null result from FindFWRule
			// leaves nothing added.
			try {FindFWRule(fwRuleName);}
			catch(System.IO.FileNotFoundException)
			{
				INetFwRule inboundRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
				inboundRule.Name = fwRuleName;
				inboundRule.ApplicationName = null;
				inboundRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
				inboundRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
				inboundRule.Enabled = true;
				inboundRule.Protocol = (int)protocol;
				// Every profile bit is set, so the rule applies in all firewall profiles.
				inboundRule.Profiles = int.MaxValue;
				inboundRule.Grouping = group;
				// LocalPorts takes a string, e.g. port 8080 becomes "8080".
				inboundRule.LocalPorts = port.ToString();
				policy.Rules.Add(inboundRule);
			}
		}
		/// <summary>
		/// Rules built here allow any protocol and are matched by the program path in appName
		/// rather than by port.
		/// </summary>
		internal void AddFWRule(string name, string appName)
		{
			var fwRuleName = Name(name);
			try {FindFWRule(fwRuleName);}
			catch(System.IO.FileNotFoundException)
			{
				INetFwRule inboundRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
				inboundRule.Name = fwRuleName;
				inboundRule.ApplicationName = appName;
				inboundRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
				inboundRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
				inboundRule.Enabled = true;
				inboundRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY;
				inboundRule.Profiles = int.MaxValue;
				inboundRule.Grouping = group;
				policy.Rules.Add(inboundRule);
			}
		}
		internal void AddTCPFWRule(int port)
		{
			AddFWRule(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
		}

		internal void AddUDPFWRule(int port)
		{
			AddFWRule(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
		}

		internal void DeleteFWAppRule(string name)
		{
			DeleteFWRule(Name(name));
		}
		void DeleteFWRule(string fwRuleName)
		{
			// A FileNotFoundException from Remove is swallowed, so deleting an absent rule is a
			// no-op.
			try {policy.Rules.Remove(fwRuleName);}
			catch(System.IO.FileNotFoundException) {}
		}
		void DeleteFWRule(int port, NET_FW_IP_PROTOCOL_ protocol)
		{
			DeleteFWRule(Name(port, protocol));
		}

		internal void DeleteTCPFWRule(int port)
		{
			DeleteFWRule(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
		}

		internal void DeleteUDPFWRule(int port)
		{
			DeleteFWRule(port, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Only the reference is dropped; any later call on this instance will hit a null
				// policy.
				policy = null;
			}
		}

		INetFwRule FindFWRule(string fwRuleName)
		{
			try
			{
				INetFwRule firewallRule = policy.Rules.Item(fwRuleName);
				return firewallRule;
			}
			catch(COMException exception)
			{
				if(exception.ErrorCode != FirewallServiceNotStartedErrorCode)
					throw;

				return null;
			}
		}

		string Name(string name)
		{
			// E.g. group "App" and name "Svc" give "App Svc".
			string fwRuleName = (group + " " + name);
			return fwRuleName;
		}

		string Name(int port, NET_FW_IP_PROTOCOL_ protocol)
		{
			string ipProtocol;
			switch(protocol)
			{
			case NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP:
				ipProtocol = " TCP";
				break;

			case NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP:
				ipProtocol = " UDP";
				break;

			default:
				ipProtocol = "";
				break;
			}

			// E.g. group "App", port 8080 with TCP gives "App TCP8080"; a protocol other than TCP
			// or UDP gives "App8080".
			var fwRuleName = (group + ipProtocol + port);
			return fwRuleName;
		}
		
		void VerifyFWRule(int port, NET_FW_IP_PROTOCOL_ protocol)
		{
			string fwRuleName = Name(port, protocol);
			// The found rule is discarded; only an exception from the lookup reaches the caller.
			FindFWRule(fwRuleName);
		}
  
		internal void VerifyFWRule(string name, string appName)
		{
			string fwRuleName = Name(name);
			INetFwRule rule = FindFWRule(fwRuleName);
			// A null rule passes without error, and the path comparison ignores case.
			if(rule != null && !string.Equals(rule.ApplicationName, appName, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Firewall rule " + fwRuleName + " does not apply to " + appName);
		}

		internal void VerifyTCPFWRule(int port)
		{
			VerifyFWRule(port,NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
		}

		internal void VerifyUDPFWRule(int port)
		{
			VerifyFWRule(port,NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP);
		}
	}
}
