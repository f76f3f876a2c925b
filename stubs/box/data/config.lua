-- Stand-in for the gateway box: its /data/config.lua, the Lua form of /data/config.cfg (the
-- cmdlets write it anew from config.cfg on every change). The main Box values only.
config = {
	struct_Box = {
		string_Name = "box",
		bool_GatewayMode = true,
		bool_SimpleConfigMode = true,
		bool_IsdnT1 = false,
		bool_IsdnUlaw = false,
		string_SipBindPort = "5066",
		string_SipTlsBindPort = "5067",
		string_NtpServer = "pool.ntp.org",
		string_TimeZone = "Europe/Berlin",
		string_RingBackCountry = "49",
		bool_VoiceActivityDectection = false,
		ushort_VoipPacketTime = 20,
		bool_VoipEchoCanceller = true,
		string_earlyMedia = "on",
		string_earlyProgress = "off",
		string_SipSupportSRTP = "off",
	},
}
