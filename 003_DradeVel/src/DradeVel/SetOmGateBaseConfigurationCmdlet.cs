/*
 * Reads and edits the gateway base configuration. The Get cmdlet writes
 * zenrilia.GetBaseConfiguration() as it is. The Set cmdlet downloads /data/config.cfg to a temp
 * file, pushes network settings with WriteEeprom and edits the PRI, BRI, syslog and mode entries
 * in a CsFoamDataUnit. It then uploads the result as config.cfg.tmp and swaps it in, keeping the
 * old file as config.cfg.bak. The same swap follows for config.lua, generated by Cfg2Lua from the
 * same data.
 */
using foam_cswrapper;
using ZendaBex;
using System;
using System.Text;
using System.Management.Automation;

namespace DradeVel
{
	/// <summary>
	/// This cmdlet reads the gateway base configuration.
	/// </summary><remarks>
	/// It reflects how Windows PowerShell cmdlets construct. 
	/// </remarks>
	[Cmdlet(VerbsCommon.Get, "OmGateBaseConfiguration")]
	public class GetOmGateBaseConfiguration : ZenriliaCmdlet
	{
		public override void Run()
		{
			WriteObject(zenrilia.GetBaseConfiguration());
		}
	}

	[Cmdlet(VerbsCommon.Set, "OmGateBaseConfiguration")]
	public class SetOmGateBaseConfiguration : ZenriliaCmdlet
	{
		/// <summary>
		/// Empty means no type was given, so the switch in Run matches no case and leaves the T1
		/// and ulaw flags as they are.
		/// </summary>
		private string _PriType = "";
		/// <summary>
		/// -1 marks a count that was not given; ValidateRange keeps bound values at 0 or more, so
		/// Run can tell an omitted count from 0.
		/// </summary>
		private int _NumberOfPri = -1;
		private int _NumberOfBri = -1;
		private int _Pri1Channels = -1;
		private int _Pri2Channels = -1;
		/// <summary>
		/// Null unless given, and only then are the syslog destination and protocol changed.
		/// </summary>
		private string _SyslogIp;
		/// <summary>
		/// -1 skips the EEPROM write entirely; the address fields below are used only when this is
		/// 0.
		/// </summary>
		private int _UseDhcp = -1;
		private string _IpAddress;
		private string _IpMask;
		private string _IpGateway;
		private string _IpDns1;
		private string _IpDns2;
		private string _PackagesPath;

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Type of PRI Interface (E1 or T1).")]
		[ValidateSet("E1", "T1")]
		public string PriType
		{
			get { return _PriType; }
			set { _PriType = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of PRI Interfaces used (0-2).")]
		[ValidateRange(0, 2)]
		public int NumberOfPri
		{
			get { return _NumberOfPri; }
			set { _NumberOfPri = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of BRI Interfaces used (0-4).")]
		[ValidateRange(0, 4)]
		public int NumberOfBri
		{
			get { return _NumberOfBri; }
			set { _NumberOfBri = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of B-Channels used (E1: 1-30, T1: 1-23).")]
		[ValidateRange(1, 30)]
		public int Pri1Channels
		{
			get { return _Pri1Channels; }
			set { _Pri1Channels = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Number of B-Channels used (E1: 1-30, T1: 1-23).")]
		[ValidateRange(1, 30)]
		public int Pri2Channels
		{
			get { return _Pri2Channels; }
			set { _Pri2Channels = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "IP Address of Syslog Server.")]
		[ValidatePattern(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")]
		public new string SyslogIp
		{
			get { return _SyslogIp; }
			set { _SyslogIp = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Enable use of DHCP.")]
		[ValidateRange(0, 1)]
		public int UseDhcp
		{
			get { return _UseDhcp; }
			set { _UseDhcp = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "IP Address of Gateway Board.")]
		[ValidatePattern(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")]
		public new string IpAddress
		{
			get { return _IpAddress; }
			set { _IpAddress = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "IP Mask of Gateway Board.")]
		[ValidatePattern(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")]
		public new string IpMask
		{
			get { return _IpMask; }
			set { _IpMask = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "IP Gateway Address of Gateway Board.")]
		[ValidatePattern(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")]
		public string IpGateway
		{
			get { return _IpGateway; }
			set { _IpGateway = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Primary DNS used by Gateway Board.")]
		[ValidatePattern(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")]
		public string IpDns1
		{
			get { return _IpDns1; }
			set { _IpDns1 = value; }
		}

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Secondary DNS used by Gateway Board.")]
		[ValidatePattern(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$")]
		public string IpDns2
		{
			get { return _IpDns2; }
			set { _IpDns2 = value; }
		}

		/// <summary>
		/// Passed to CheckConfigCfg before config.cfg is downloaded.
		/// </summary>
		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Local path of installation packages")]
		[ValidateNotNullOrEmpty]
		public string PackagesPath
		{
			get { return _PackagesPath; }
			set { _PackagesPath = value; }
		}

		public override void Run()
		{
			// The local copy lives at this path for the whole run and is deleted in finally, even
			// after a failure.
			string cfgPath = SafeFileStream.GetTempFile("zenrilia");
			try
			{
				zenrilia.CheckConfigCfg(PackagesPath);
				zenrilia.SftpDownloadFile("/data/", "config.cfg", cfgPath);

				CsFoamDataUnit cfgData;
				cfgData = new CsFoamDataUnit(true);
				cfgData.readData(cfgPath);
				// When no data was read, nothing is written to the box and no "OK" is output.
				if (cfgData.isData())
				{
					WriteVerbose(string.Format("Identity: {0} ", Identity));

					switch (_UseDhcp)
					{
						case 0:
							string cmd = "IP_DHCPMODE=STATIC";
							if (!string.IsNullOrEmpty(_IpAddress))
								cmd = cmd + " IP_ADDRESS=" + _IpAddress;

							if (!string.IsNullOrEmpty(_IpMask))
								cmd = cmd + " IP_MASK=" + _IpMask;

							if (!string.IsNullOrEmpty(_IpGateway))
								cmd = cmd + " IP_GW=" + _IpGateway;

							if (!string.IsNullOrEmpty(_IpDns1))
								cmd = cmd + " IP_DNS1=" + _IpDns1;

							if (!string.IsNullOrEmpty(_IpDns2))
								cmd = cmd + " IP_DNS2=" + _IpDns2;

							zenrilia.WriteEeprom(cmd);
							break;

						case 1:
							string cmd2 = "IP_DHCPMODE=CLIENT";
							zenrilia.WriteEeprom(cmd2);
							break;
					}

					switch (_PriType)
					{
						case "E1":
							cfgData.setBool("Box.IsdnT1", false);
							cfgData.setBool("Box.IsdnUlaw", false);
							break;

						case "T1":
							cfgData.setBool("Box.IsdnT1", true);
							cfgData.setBool("Box.IsdnUlaw", true);
							break;
					}

					if (_SyslogIp != null)
					{
						cfgData.setString("Box.SyslogDestination", _SyslogIp);
						cfgData.setString("Box.SyslogProtocol", "tcp");
					}

					// These two flags are set on every run that reads data, whatever parameters
					// were given.
					cfgData.setBool("Box.GatewayMode", true);
					cfgData.setBool("Box.SimpleConfigMode", true);

					// Subunits 0 and 1 are the PRI D-channels. With NumberOfPri 1, unit 0 gets
					// CfgValid true and unit 1 gets false; with -1, CfgValid is left alone. A unit
					// that getSubUnit does not find is skipped.
					for (int i = 0; i < 2; i++)
					{
						int pri;
						if (i == 0)
							pri = _Pri1Channels;
						else
							pri = _Pri2Channels;

						CsFoamDataUnit tmpData;
						tmpData = new CsFoamDataUnit();
						if (cfgData.getSubUnit("Box.DChannel", i, ref tmpData))
						{
							if (i < _NumberOfPri)
								tmpData.setBool("CfgValid", true);
							else if (_NumberOfPri >= 0)
								tmpData.setBool("CfgValid", false);

							// CfgValid is already set at this point, so a channel count that was
							// not given leaves only the channel entries unchanged.
							if (pri < 0)
								continue;

							tmpData.setUShort("BChannelNum", (UInt16)pri);

							// Builds 30 flags, one per channel, with the first pri set: pri 3
							// gives "111" followed by 27 "0".
							StringBuilder sb = new StringBuilder();
							for (int j = 0; j < 30; j++)
							{
								if (j < pri)
									sb.Append("1");
								else
									sb.Append("0");
							}
							tmpData.setString("BChannelMap", sb.ToString());
							tmpData.setLong("Protocol", 2);
							tmpData.setUShort("UseChannels", (UInt16)pri);
							tmpData.setUShort("UseChannelsRX", (UInt16)pri);
							tmpData.setUShort("UseChannelsTX", (UInt16)pri);
						}
					}

					// Subunits 2 to 5 are BRI. With NumberOfBri 2, units 2 and 3 become valid and
					// units 4 and 5 invalid. Each found unit gets the fixed two-channel settings
					// even when NumberOfBri was not given.
					for (int i = 2; i < 6; i++)
					{
						CsFoamDataUnit tmpData;
						tmpData = new CsFoamDataUnit();
						if (cfgData.getSubUnit("Box.DChannel", i, ref tmpData))
						{
							if (i < _NumberOfBri + 2)
								tmpData.setBool("CfgValid", true);
							else if (_NumberOfBri >= 0)
								tmpData.setBool("CfgValid", false);

							tmpData.setUShort("BChannelNum", (UInt16)2);
							tmpData.setString("BChannelMap", "11");
							tmpData.setLong("Protocol", 2);
							tmpData.setUShort("UseChannels", (UInt16)2);
							tmpData.setUShort("UseChannelsRX", (UInt16)2);
							tmpData.setUShort("UseChannelsTX", (UInt16)2);
						}
					}

					cfgData.writeData(cfgPath);
					// The file is uploaded under a temporary name first, so the live config.cfg is
					// replaced only by renames after the upload has finished; the previous file
					// stays as config.cfg.bak.
					zenrilia.SftpUploadFile("/data/", "config.cfg.tmp", cfgPath);

					zenrilia.SftpDeleteFile("/data/", "config.cfg.bak");
					zenrilia.SftpRenameFile("/data/", "config.cfg", "config.cfg.bak");
					zenrilia.SftpRenameFile("/data/", "config.cfg.tmp", "config.cfg");

					// The Lua form is built from the already edited cfgData and goes through the
					// same tmp, bak and rename steps.
					Cfg2Lua lua = new Cfg2Lua();
					lua.SaveFoamAsLua(cfgData, 0);

					byte[] ba = lua.luaBytes();
					zenrilia.SftpWriteBinFile("/data/", "config.lua.tmp", ba);

					zenrilia.SftpDeleteFile("/data/", "config.lua.bak");
					zenrilia.SftpRenameFile("/data/", "config.lua", "config.lua.bak");
					zenrilia.SftpRenameFile("/data/", "config.lua.tmp", "config.lua");

					// Output only after both files have been swapped.
					WriteObject("OK");
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (!string.IsNullOrEmpty(cfgPath) && System.IO.File.Exists(cfgPath))
					System.IO.File.Delete(cfgPath);
			}
		}
	}
}
