/*
 * Pushes one user endpoint's presence to the server through the Microsoft.Rtc collaboration API:
 * user availability and activity, a device state marked as a remote managed phone, an on-the-phone
 * busy state, and call-forwarding routing. Every method returns false at once when no endpoint is
 * set. Otherwise it blocks on each Begin/End pair until the server answers, logs failures through
 * Helper.WriteOutput instead of throwing, and returns a flag. The phone-state methods raise the
 * shared IgnoreNextPresenceChange counter before publishing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Internal.Collaboration;

namespace LANRORIA.Lync.OMSip2Lync
{
	[Serializable]
	public class PresenceSwitcher : IDisposable
	{
		/// <summary>
		/// The endpoint is stored as given and may be null, in which case every publish method
		/// returns false without contacting the server.
		/// </summary>
		public PresenceSwitcher(UserEndpoint endpoint)
		{
			IgnoreNextPresenceChange = 0;
			Endpoint = endpoint;
		}
		public void Dispose()
		{
		}
		/// <summary>
		/// Marks the user busy with the on-the-phone activity, then sets the device state to
		/// availability 6000 as a remote managed phone. The uri argument is not read. Exceptions
		/// from either call are logged and swallowed, so the result is true whenever an endpoint
		/// exists.
		/// </summary>
		public bool PublishOnThePhone(string uri)
		{
			if (Endpoint == null)
			{
				return false;
			}
			bool result = true;
			Helper.WriteOutput(string.Format("PublishOnThePhone(): start"));
			PresenceState ustate;
			ustate = PresenceState.UserBusy;
			if (ustate.Activity == null)
			{
				// An empty activity is created so the token below can be set; without it the next
				// assignment would dereference null.
				ustate.Activity = new PresenceActivity(new List<LocalizedString>());
			}

			ustate.Activity.ActivityToken = "on-the-phone";
			Helper.WriteOutput(string.Format("PublishPresence: activityState=", ustate));

			List<PresenceCategory> catlist = new List<PresenceCategory>();
			catlist.Add(ustate);

			try
			{
				if (catlist.Count > 0)
				{
					// Raised before the call, so the counter goes up even when publishing throws.
					IgnoreNextPresenceChange++;
					Endpoint.LocalOwnerPresence.EndPublishPresence(
						Endpoint.LocalOwnerPresence.BeginPublishPresence(catlist, null, null));
				}

				PresenceState mstate = PresenceState.EndpointOnline;
				if (mstate.Activity == null)
				{
					mstate.Activity = new PresenceActivity(new List<LocalizedString>());
				}

				mstate.Activity.ActivityToken = "on-the-phone";
				if (mstate != null)
				{
					// 6000 is the value PublishPresence uses for Busy, so the device state matches
					// the busy user state just published.
					mstate.AvailabilityValue = 6000;
					mstate.DeviceType = DeviceType.RemoteManagedPhone;
					Endpoint.PresenceServices.EndUpdatePresenceState(
						Endpoint.PresenceServices.BeginUpdatePresenceState(mstate, null, null));
				}
			}
			catch (Exception Ex)
			{
				Helper.WriteOutput("set user presence Exception: " + Ex.Message);
				Helper.WriteOutput(Ex);
			}

			return result;
		}

		/// <summary>
		/// Builds the same UserBusy state with the on-the-phone token that PublishOnThePhone
		/// publishes and deletes it. The device state is left untouched, and true is returned even
		/// when the delete fails.
		/// </summary>
		public bool PublishOffThePhoneCatgory()
		{
			if (Endpoint == null)
			{
				return false;
			}
			bool result = true;
			Helper.WriteOutput(string.Format("PublishOffThePhoneCatgory(): start"));
			PresenceState ustate;
			ustate = PresenceState.UserBusy;
			if (ustate.Activity == null)
			{
				ustate.Activity = new PresenceActivity(new List<LocalizedString>());
			}

			ustate.Activity.ActivityToken = "on-the-phone";
			Helper.WriteOutput(string.Format("PublishOffThePhoneCatgory: activityState=", ustate));
			List<PresenceCategory> catlist = new List<PresenceCategory>();
			catlist.Add(ustate);

			try
			{
				if (catlist.Count > 0)
				{
					IgnoreNextPresenceChange++;
					Endpoint.LocalOwnerPresence.EndDeletePresence(
						Endpoint.LocalOwnerPresence.BeginDeletePresence(catlist, null, null));
				}
			}
			catch (Exception Ex)
			{
				Helper.WriteOutput("set user presence Exception: " + Ex.Message);
				Helper.WriteOutput(Ex);
			}

			return result;
		}

		// Summary:
		//     Publishes presence of the end user like Au-Available or DnD-Do Not Disturb,
		//     device presence (phones off hook , Remote Desktop Control in use) ,
		//     activity ( like SomewhereElse )
		public bool PublishPresence( PresenceInfo arg_info, bool arg_bMachineStateOffline)
		{
			// The device state is sent first and the user state second. A device failure makes the
			// result false, while a user-state failure is only logged. A null arg_info deletes the
			// user presence state instead.
			if (Endpoint == null)
			{
				return false;
			}
			bool result = true;

			Helper.WriteOutput(string.Format("PublishPresence({0}): start", arg_info == null ? "null" : arg_info.ToString() ));
			if (arg_info != null )
			{
				PresenceState ustate = null;
				PresenceActivity uactivity = null;
				if (arg_info.Activity != null)
				{
					// Wraps the caller's activity so that each case below can attach an
					// availability range matching the chosen state.
					uactivity = new PresenceActivity(arg_info.Activity);
				}

				// Device state defaults to online. Cases either replace it or only change its
				// availability value; Online sends it unchanged.
				PresenceState mstate = PresenceState.EndpointOnline;
	            switch ( arg_info.Availability )
	            {
		            case PresenceInfo.PresenceAvailability.IdleOnline:
					case PresenceInfo.PresenceAvailability.Away:
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(4500, 15000);
						}
						ustate = PresenceState.UserAway;
			            mstate = PresenceState.EndpointAway;
			            break;
					case PresenceInfo.PresenceAvailability.BeRightBack:
						ustate = PresenceState.UserBeRightBack;
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(12000, 12000);
						}
						mstate.AvailabilityValue = 12000;
						break;
		            case PresenceInfo.PresenceAvailability.Busy:
			        case PresenceInfo.PresenceAvailability.IdleBusy:
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(6000, 7500);
						}
						ustate = PresenceState.UserBusy;
			            mstate.AvailabilityValue = 6000;
			            break;
		            case PresenceInfo.PresenceAvailability.DoNotDisturb:
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(6000, 7500);
						}
						ustate = PresenceState.UserDoNotDisturb;
			            mstate.AvailabilityValue = 9000;
			            break;
		            case PresenceInfo.PresenceAvailability.Online:
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(3000, 4500);
						}
						ustate = PresenceState.UserAvailable;
			            break;
		            case PresenceInfo.PresenceAvailability.Offline:
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(15000, 18000);
						}
						ustate = PresenceState.UserOffline;
						// With the setting on, the device keeps the online state with availability
						// 18000; otherwise it is reported as away.
						if( OMSip2LyncProgram.g_program.Settings.PresenceShowUnregisteredPhonesAsOffline )
						{
							mstate.AvailabilityValue = 18000;
						}
						else
						{
							mstate = PresenceState.EndpointAway;
						}
						break;
					// ustate is already null, so None never publishes a user state whatever the
					// flag says; only the device state is sent.
					case PresenceInfo.PresenceAvailability.None:
						if (arg_bMachineStateOffline)
						{
							ustate = null;
						}
						break;
					// Any other availability publishes an available user state with availability
					// value 0 and a 0 to 0 activity range.
					default:
						if (uactivity != null)
						{
							uactivity.SetAvailabilityRange(0, 0);
						}
						ustate = PresenceState.UserAvailable;
						ustate.AvailabilityValue = 0;
						break;
				}

				// Applied after the switch so it overrides every case. For example, Busy sets 6000
				// above, but an offline machine still sends 18000.
				if (arg_bMachineStateOffline)
				{
					mstate.AvailabilityValue = 18000;
				}

				List<PresenceCategory> catlist = new List<PresenceCategory>();
				if (ustate != null)
				{
					catlist.Add(ustate);
				}

				try
				{
					if (mstate != null)
					{
						mstate.DeviceType = DeviceType.RemoteManagedPhone;

						Endpoint.PresenceServices.EndUpdatePresenceState(
							Endpoint.PresenceServices.BeginUpdatePresenceState(mstate, null, null));
					}
				}
				catch (Exception Ex)
				{
					Helper.WriteOutput("set machine presence Exception: " + Ex.Message );
					Helper.WriteOutput(Ex);
					result = false;
				}

				try
				{
					if (catlist.Count > 0)
					{
						Endpoint.LocalOwnerPresence.EndPublishPresence(
							Endpoint.LocalOwnerPresence.BeginPublishPresence(catlist, null, null));
					}
				}
				catch (Exception Ex)
				{
					Helper.WriteOutput("set user presence Exception: " + Ex.Message);
					Helper.WriteOutput(Ex);
				}
			}
			else
			{
				try
				{
					// End is called only when Begin hands back a result.
					System.IAsyncResult Result = Endpoint.PresenceServices.BeginDeleteUserPresenceState(null, null);

					if (Result != null)
					{
						Endpoint.PresenceServices.EndDeleteUserPresenceState(Result);
					}
				}
				catch (Exception Ex)
				{
					Helper.WriteOutput("deleting user presence Exception: " + Ex.Message);
					Helper.WriteOutput(Ex);
					result = false;
				}
			}
			
			return result;
		}

		/// <summary>
		/// A non-empty number enables either simultaneous ring or forwarding to it. An empty string
		/// enables forwarding with no target. Null publishes routing with only the
		/// forward-to-targets flag set. Publish failures are logged and still return true.
		/// </summary>
		public bool PublishForwarding(string arg_sNumber, bool arg_bSimultanousRing, bool arg_bWorkHoursOnly )
		{
			if (Endpoint == null)
			{
				return false;
			}
			bool result = true;
			Helper.WriteOutput(string.Format("PublishForwarding({0},{1},{2}): start",
				arg_sNumber == null ? "off" : arg_sNumber,
				arg_bSimultanousRing, arg_bWorkHoursOnly ) );

			Routing state = new Routing();

			if (arg_sNumber != null)
			{
				// Only digits and '+' are kept, then the host part of the endpoint's own URI is
				// appended. For '+1 555-0100' and endpoint 'sip:user@domain;x' this gives
				// 'sip:+15550100@domain;x'; the cut at ';' and the suffix then yield
				// 'sip:+15550100@domain;user=phone'. The endpoint URI must contain '@', or
				// Substring(-1) throws outside the try.
				string number = "sip:" + Regex.Replace(arg_sNumber, @"[^\d\+]", "");
				number += Endpoint.EndpointUri.Substring(Endpoint.EndpointUri.IndexOf("@"));
				if (number.Contains(";"))
				{
					number = number.Substring(0, number.IndexOf(";"));
				}
				number += ";user=phone";

				// The number is built even for an empty string but is only used when non-empty.
				if (arg_sNumber!=string.Empty)
				{
					if (arg_bSimultanousRing)
					{
						state.SimultaneousRingEnabled = true;
						state.SimultaneousRing.Add(number);
					}
					else
					{
						state.CallForwardToTargetsEnabled = true;
						state.CallForwardTo.Add(number);
						state.CallForwardingEnabled = true;
					}
				}
				else
				{
					state.CallForwardToTargetsEnabled = true;
					state.CallForwardingEnabled = true;
				}
				state.ApplyOnlyDuringWorkHoursFromCalendar = arg_bWorkHoursOnly;
				Helper.WriteOutput(string.Format("PublishForwarding({0},{1},{2})",
					arg_sNumber == string.Empty ? "voicemail" : number,
					arg_bSimultanousRing ? "simultansous ring" : "forward", 
					arg_bWorkHoursOnly ? "work hours only" : "always" ) );
			}
			else
			{
				Helper.WriteOutput(string.Format("PublishForwarding(off)") );
				state.CallForwardToTargetsEnabled = true;
			}			

			List<PresenceCategory> catlist = new List<PresenceCategory>();
			catlist.Add(state);

			try
			{
				if (catlist.Count > 0)
				{
					Endpoint.LocalOwnerPresence.EndPublishPresence(
						Endpoint.LocalOwnerPresence.BeginPublishPresence(catlist, null, null));
				}
			}
			catch (Exception Ex)
			{
				Helper.WriteOutput("set user presence Exception: " + Ex.Message);
				Helper.WriteOutput(Ex);
			}

			return result;
		}
		/// <summary>
		/// Counter raised by the on-the-phone methods; nothing in this class reads or lowers it.
		/// </summary>
		public int IgnoreNextPresenceChange { set; get; }

		/// <summary>
		/// Set once by the constructor; a null value makes every publish method return false.
		/// </summary>
		public UserEndpoint Endpoint { get; private set; }
	}
}
