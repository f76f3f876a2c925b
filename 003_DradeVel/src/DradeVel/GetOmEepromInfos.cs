/*
 * Runs "i2cinfo -l" through zenrilia.DoCmdSsh and writes the reply as a list of lines with its
 * first and last line removed. An empty or non-string reply, or an exception while splitting, is
 * written back unchanged.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Host;

namespace DradeVel
{
	/// <summary>
	/// This cmdlet reads the device eeprom.
	/// </summary><remarks>
	/// It reflects how Windows PowerShell cmdlets construct. 
	/// </remarks>
	[Cmdlet(VerbsCommon.Get, "OmEepromInfos")]
	public class GetOmEepromInfos : ZenriliaCmdlet
	{
		public override void Run()
		{
			object res = zenrilia.DoCmdSsh("i2cinfo -l");
			try
            {
				string txt = res as string;
                if(!string.IsNullOrEmpty(txt))
                {
					// For example, "a\r\nb\r\nc" splits into three entries and ends as just "b".
					List<string> lines = new List<string>(txt.Split(new string[] { "\r\n" }, System.StringSplitOptions.None));
					if (lines.Count > 0)
						lines.RemoveAt(0);
					if (lines.Count > 0)
						lines.RemoveAt(lines.Count - 1);
					WriteObject(lines);
                }
                else
                    WriteObject(res);
			}
			catch
            {
				WriteObject(res);
			}
		}
	}
}
