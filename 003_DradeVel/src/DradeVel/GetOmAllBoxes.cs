/*
 * Finds boxes by broadcast. A broadcast-enabled UdpClient on g_udpEndpoint is put into the static
 * Zenrilia.g_udpClient, and a Zenrilia built without credentials waits using its Timeout. The
 * serial number and address of each Zenrilia in its list are then written as one NameValueList.
 * The static client is closed and cleared both before and after the call, so no socket outlives
 * it.
 */
using System;
using System.Management.Automation;
using System.Net.Sockets;
using ZendaBex;

namespace DradeVel
{
	[Cmdlet(VerbsCommon.Get, "OmAllBoxes")]
	public class GetOmAllBoxes : PSCmdlet
	{
		protected override void ProcessRecord()
		{
			if (Zenrilia.g_udpClient != null)
			{
				Zenrilia.g_udpClient.Close();
				Zenrilia.g_udpClient = null;
			}

			try
			{
				Zenrilia.g_udpClient = new UdpClient(Zenrilia.g_udpEndpoint);
				Zenrilia.g_udpClient.EnableBroadcast = true;

				// Built without credentials; replies from boxes are gathered in zenrilia.list.
				Zenrilia zenrilia = new Zenrilia("00000", null, null, null, 5000);

				NameValueList lst = new NameValueList();
				if (!zenrilia.Wait5secsForIpAddress(zenrilia.Timeout))
				{
					zenrilia.Close();
				}

				foreach (Zenrilia nextZenrilia in zenrilia.list)
				{
					lst.Add(new NameValue(nextZenrilia.ZenriliaSerialNumber, nextZenrilia.ZenriliaIpAddress));
				}

				zenrilia.Close();

				WriteObject(lst);
			}
			catch (Exception e)
			{
				// Errors go only to standard error, and no list is written to the pipeline.
				System.Console.Error.Write(e.ToString());
			}
			finally
			{
				if (Zenrilia.g_udpClient != null)
				{
					Zenrilia.g_udpClient.Close();
					Zenrilia.g_udpClient = null;
				}
			}
		}
	}
}
