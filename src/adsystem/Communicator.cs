/*
 * Keeps a client session with a remote update server: the constructor builds a fixed set of device
 * parameters, and every request is sent base64-encoded and signed, with replies accepted only when
 * their hash matches. Start forces a first refresh. Each refresh runs on a thread-pool timer: it
 * posts device and event data, checks that the server stamp has advanced, hands the parsed JSON to
 * every registered module and schedules the next refresh from the server's Refresh value. One
 * EStateFlags word, guarded by a lock, tracks connection, activity, test mode, cancellation and
 * release. The app lifecycle callbacks pause, resume or restart refreshing through it, and
 * listener results are queued through AdSystem.AddCallback.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using SimpleJSON;

namespace adsystem
{
	//-------------------------------------Communicator-------------------------------------
	public class Communicator : IAdSystemNotification
	{
		#region Public types and variables
		/// <summary>
		/// Caller-supplied configuration. appId, language and appVersion are copied into the device
		/// parameters sent with base requests, and secretKey is prepended to every string hashed in
		/// GetHash.
		/// </summary>
		public class Params
		{
			public string appId = "";
			public string secretKey = "";
			public string language = "";
			public string appVersion = "";
		}
		#endregion

		#region Private types and variables

		private const string SERVER_ADDRESS = "http://server1.example/UDS/update_hd.php";
		
		private readonly Params parameters = null;
		/// <summary>
		/// Receives response, failure and invite outcomes, always through AdSystem.AddCallback
		/// rather than directly from the worker thread.
		/// </summary>
		private readonly ICommunicator listener = null;
		
		/* Market type is determined by device running the game (not store where it was purchased) */
		private readonly EMarket market = EMarket.MARKET_UNDEFINED;

		/* Active modules */
		private readonly ICommunicatorModule[] modules = new ICommunicatorModule[(int)ECommunicatorModule.MODULE_SAVES+1];

		/* Container for parameters sent each time */
		private readonly Dictionary<string, string> deviceParameters = new Dictionary<string, string>();

		/* Current stamp of server time in seconds and time when it was updated (msec since start of session) */
		private long currentStamp = 0;
		/// <summary>
		/// Environment.TickCount value, in milliseconds, taken when currentStamp was last replaced;
		/// GetServerTime measures the time elapsed since then.
		/// </summary>
		private long stampUpdate = 0;

		/* refresh handlers */
		private EStateFlags stateFlags = EStateFlags.STATE_EMPTY;
		private System.Object statesFlagsLock = new System.Object();
		/// <summary>
		/// Manual-reset handle that is set while the app is active and reset on deactivation.
		/// RefreshSession waits on it, so requests pause in the background and resume on
		/// activation.
		/// </summary>
		private System.Threading.EventWaitHandle statesFlagsWaitHandler = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

		/// <summary>
		/// Number of scheduled or running refresh tasks; AddRefreshTask uses it to avoid stacking
		/// refresh chains unless forced.
		/// </summary>
		private int refreshTaskCount = 0;
		private System.Object refreshTaskCountLock = new System.Object();

		#endregion

		#region AdSystem callbacks

		void IAdSystemNotification.ApplicationNetworkStateChanged(bool hasInternetConnection)
		{
			lock (statesFlagsLock)
			{
				// Clears the connection bit and sets it again only when connected, leaving the
				// other flags untouched.
				stateFlags = stateFlags & ~EStateFlags.STATE_CONNECTED_TO_INTERNET
					| (hasInternetConnection ? EStateFlags.STATE_CONNECTED_TO_INTERNET : EStateFlags.STATE_EMPTY);
			}
			if (hasInternetConnection)
			{
				bool restart = false;
				lock (statesFlagsLock)
				{
					// A refresh cancelled for lack of connection scheduled no follow-up. Clearing
					// the cancel bit here means that regaining the connection restarts the cycle
					// once, immediately.
					restart = (stateFlags & EStateFlags.STATE_IS_CANCELED) == EStateFlags.STATE_IS_CANCELED;
					stateFlags &= ~EStateFlags.STATE_IS_CANCELED;
				}
				if (restart)
					AddRefreshTask(0, false, false);
			}
		}
		
		void IAdSystemNotification.ApplicationUpdate()
		{
		}
		
		void IAdSystemNotification.ApplicationLaunching()
		{
			((IAdSystemNotification)this).ApplicationActivated();
		}

		void IAdSystemNotification.ApplicationActivated()
		{
			bool isStarted = false;
			bool sendStateOnWake = false;
			lock (statesFlagsLock)
			{
				// Releases any refresh thread blocked in WaitOne.
				statesFlagsWaitHandler.Set();
				isStarted = (stateFlags & EStateFlags.STATE_IS_STARTED) == EStateFlags.STATE_IS_STARTED;
				sendStateOnWake = (stateFlags & EStateFlags.STATE_IS_STOPPED) == EStateFlags.STATE_IS_STOPPED;
				stateFlags &= ~EStateFlags.STATE_IS_STOPPED;
			}
			// Only a resume after a stop forces an immediate refresh. Start sets STATE_IS_STOPPED
			// before calling this, so the first session request goes out at once.
			if (isStarted && sendStateOnWake)
				AddRefreshTask(0, true, false);
		}
		
		void IAdSystemNotification.ApplicationDeactivated()
		{
			lock (statesFlagsLock)
			{
				// Later refreshes block in WaitOne until activation, and the stop bit makes the
				// next activation force a refresh.
				statesFlagsWaitHandler.Reset();
				stateFlags |= EStateFlags.STATE_IS_STOPPED;
			}
		}
		
		void IAdSystemNotification.ApplicationClosing()
		{
			Release();
		}
		#endregion

		#region Public methods

		//Constructor
		public Communicator(ICommunicator iCommunicator, Params config)
		{
			listener = iCommunicator;
			parameters = config;
			
			string deviceID = null;
			string market = null;
			// Market and device ID come from the running platform. Unknown platforms leave
			// deviceID null, so the did parameter is null and GetDeviceID returns an empty string.
			switch (Application.platform)
			{
			case RuntimePlatform.OSXEditor:
			case RuntimePlatform.OSXPlayer:
				{
					this.market = EMarket.MARKET_MAC;
					market = "macos";
					deviceID = SystemInfo.deviceUniqueIdentifier;
					break;
				}
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.WindowsEditor:
				{
					this.market = EMarket.MARKET_WINDOWS;
					market = "windows";
					deviceID = SystemInfo.deviceUniqueIdentifier;
					break;
				}
			case RuntimePlatform.Android:
				{
					this.market = EMarket.MARKET_GOOGLE;
					market = "google";
					deviceID = SystemInfo.deviceUniqueIdentifier;
					break;
				}
			case RuntimePlatform.IPhonePlayer:
				{
					this.market = EMarket.MARKET_APPLE;
					market = "apple";
					byte[] availableID;
					// On iOS 7 or later the unique identifier string is used, otherwise the MAC
					// address bytes; either way the ID sent is the SHA-1 of those bytes as hex.
					if (Utils.IosVersion() >= 7.0f)
					{
						availableID = Utils.StringToUtf8ByteArray(SystemInfo.deviceUniqueIdentifier);
					}
					else
					{
						//trick with creating GUID from MAC address
						availableID = Utils.Base16StringToByteArray(Utils.GetMacAddress());
					}
					byte[] hashedID = Utils.ByteArrayToSha1(availableID);
					deviceID = Utils.ByteArrayToHexString(hashedID);
					break;
				}
			case RuntimePlatform.WP8Player:
				{
					this.market = EMarket.MARKET_WINDOWS_PHONE;
					market = "microsoft";
					deviceID = SystemInfo.deviceUniqueIdentifier;
					break;
				}
			default:
				{
					this.market = EMarket.MARKET_UNDEFINED;
					market = "undefined";
					break;
				}
			}

			// These entries are merged into every request sent with addBaseData, replacing request
			// keys of the same name.
			deviceParameters.Add("version", parameters.appVersion);
			deviceParameters.Add("lang", parameters.language);
			deviceParameters.Add("app", parameters.appId);
			deviceParameters.Add("device", SystemInfo.deviceModel);
			deviceParameters.Add("os", SystemInfo.operatingSystem);
			deviceParameters.Add("mac", Utils.GetMacAddress());
			deviceParameters.Add("market", market);
			deviceParameters.Add("did", deviceID);
			deviceParameters.Add("v", "2");

			for (int i = 0; i < (int)ECommunicatorModule.MODULE_SAVES + 1; ++i)
				modules[i] = null;
			
			// Registration lets the lifecycle and network callbacks above reach this instance
			// until Release removes it.
			AdSystem.GetAdSystemInstance().AddListener(this);
		}

		//Release (disconnect modules, cancel task or operations ..etc.)
		public void Release()
		{
			lock (statesFlagsLock)
			{
				// Set first so that pending timer callbacks return at the top of RefreshSession
				// instead of sending.
				stateFlags |= EStateFlags.STATE_IS_RELEASED;
			}
			AdSystem.GetAdSystemInstance().RemoveListener(this);
			foreach (ICommunicatorModule module in modules)
			{
				if (module != null)
					module.Release();
			}
		}

		//Start session (connect modules and start update mechanism)
		public void Start()
		{
			// A second call only logs a warning.
			if ((stateFlags & EStateFlags.STATE_IS_STARTED) == EStateFlags.STATE_IS_STARTED)
			{
				Debug.LogWarning("AdSystem: Communicator should start session only once! Ignoring.");
				return;
			}
			Debug.Log("AdSystem: Communicator starting session!");

			Debug.Log("============= Device Parameters =============\n");
			foreach (KeyValuePair<string, string> pair in deviceParameters)
			{
				Debug.Log(pair.Key + " = " + pair.Value);
			}
			Debug.Log("\n============= Device Parameters =============");

			// Marking the session stopped makes the ApplicationActivated call below count as a
			// wake-up and force an immediate refresh.
			stateFlags |= EStateFlags.STATE_IS_STARTED;
			stateFlags |= EStateFlags.STATE_IS_STOPPED;
			((IAdSystemNotification)this).ApplicationActivated();
			foreach (ICommunicatorModule module in modules)
			{
				if (module != null)
					module.Start();
			}
		}
		
		public bool IsTestMode()
		{
			lock (statesFlagsLock)
			{
				return (stateFlags & EStateFlags.STATE_IS_TEST_MODE) == EStateFlags.STATE_IS_TEST_MODE;
			}
		}

		public bool IsConnectedToInternet()
		{
			lock (statesFlagsLock)
			{
				return (stateFlags & EStateFlags.STATE_CONNECTED_TO_INTERNET) == EStateFlags.STATE_CONNECTED_TO_INTERNET;
			}
		}
		
		public long GetTimeStamp()
		{
			return System.Threading.Interlocked.Read(ref currentStamp);
		}
		
		public long GetServerTime()
		{
			long internalStamp = System.Threading.Interlocked.Read(ref currentStamp);
			// Extrapolates from the last server stamp by whole seconds elapsed. A stamp of 1000
			// received at tick 5000 and read at tick 12500 gives 1000 + 7500/1000 = 1007. Zero
			// means no stamp has been received yet.
			return (internalStamp == 0) ? 0L : (internalStamp + ((System.Environment.TickCount - System.Threading.Interlocked.Read(ref stampUpdate)) / 1000));
		}
		
		public string GetDeviceID()
		{
			// The did key is always present after construction, but its value is null on
			// unrecognised platforms.
			return deviceParameters["did"] ?? "";
		}
		
		public EMarket GetMarketType()
		{
			return market;
		}		
		
		public void SetLanguage(string lang)
		{
			if (lang == null)
				return;

			// Updates what later base requests send and forwards the language to each registered
			// module.
			deviceParameters["lang"] = lang;
			foreach (ICommunicatorModule module in modules)
			{
				if (module != null)
					module.SetLanguage(lang);
			}
		}
		
		public void SetFacebookID(string myFbId)
		{
			if (myFbId != null)
			{
				deviceParameters["fbid"] = myFbId;
			}
			else
			{
				// A null ID removes fbid, so it is no longer sent with base data and
				// InviteFacebookFriend refuses to run.
				deviceParameters.Remove("fbid");
			}
		}
		
		public void InviteFacebookFriend(string friendFbId, int pointsType)
		{
			string myFbId = null;
			if (!deviceParameters.TryGetValue("fbid", out myFbId))
			{
				Debug.LogWarning("AdSystem: Communicator cannot invite friend. Set your facebook ID first by calling Communicators::SetFacebookID(String ID) method.");
				return;
			}

			// The request blocks on the network, so it runs on a pool thread. The listener is
			// notified in every outcome, with STATUS_UNKNOWN_ERROR when no validated response
			// arrives or parsing throws.
			System.Threading.ThreadPool.QueueUserWorkItem((object state) =>
			{
				EFacebookInviteStatus inviteStatus = EFacebookInviteStatus.STATUS_UNKNOWN_ERROR;
				Dictionary<string, string> container = new Dictionary<string, string>();
				container.Add("fbid", myFbId);
				container.Add("fbtarget", friendFbId);
				container.Add("ptype", pointsType.ToString());
				// Sent without base data, so only the invite fields and the command reach the
				// server.
				string response = GetValidatedData(SendRequest(ECommands.COMMAND_FACEBOOK_INVITE, false, container));

				if (response != null)
				{
					try
					{
						JSONNode recvContainer = JSON.Parse(response);
						string statusString = recvContainer["Status"].Value;
						if (statusString != null)
						{
							// Maps the server's Status string onto the invite result.
							Dictionary<string, EFacebookInviteStatus> statusesMap = new Dictionary<string, EFacebookInviteStatus>();
							statusesMap.Add("ok", EFacebookInviteStatus.STATUS_OK);
							statusesMap.Add("invited", EFacebookInviteStatus.STATUS_ALREADY_INVITED);
							statusesMap.Add("self", EFacebookInviteStatus.STATUS_SELF);
							statusesMap.TryGetValue(statusString, out inviteStatus);
						}
					}
					catch (System.Exception e)
					{
						Debug.LogWarning("AdSystem: Communicator could not get invitation status(" + e.Message + ")");
					}
				}
				
				AdSystem.GetAdSystemInstance().AddCallback(() =>
				{
					listener.OnCommunicatorFacebookInviteResponseReceived(inviteStatus);
				});
			});
		}

		public void ReportError(string message)
		{
			Dictionary<string, string> container = new Dictionary<string, string>();
			// Sent synchronously on the caller's thread with base data; the response is discarded.
			container.Add("msg", System.Convert.ToBase64String(Utils.StringToUtf8ByteArray(message)));
			SendRequest(ECommands.COMMAND_ERROR, true, container);
		}


		#endregion
		
		#region Internal(for modules) methods
		/// <summary>
		/// Responses have the form payload&amp;hash, where hash is GetHash(payload). A response
		/// that does not split into exactly two parts, including one whose payload itself contains
		/// &amp;, yields null, as does one with a mismatched hash.
		/// </summary>
		internal string GetValidatedData(string response)
		{
			if (response == null)
			{
				return null;
			}
			
			string[] pair = response.Split(new char[] { '&' });
			if (pair.Length != 2)
			{
				return null;
			}
			
			string inputHash = GetHash(pair[0]);
			return (inputHash == pair[1]) ? pair[0] : null;
		}
		
		internal string SendRequest(ECommands command, bool addBaseData, Dictionary<string, string> values = null, NameValueCollection additionalData = null)
		{
			//WARNING: Order of these command strings MUST be same as in ECommands type
			string[] commands = { "ss", "err", "invite" };
			
			//Create dictionary with parameters
			values = (values != null) ? values : new Dictionary<string, string>();
			// The caller's dictionary is modified in place. cm is written into it, and with
			// addBaseData every device parameter is too, overwriting keys of the same name.
			values["cm"] = commands[(int)command];
			if (addBaseData)
			{
				foreach (KeyValuePair<string, string> param in deviceParameters)
				{
					values[param.Key] = param.Value;
				}
			}
			
			//Create message string
			string messageString = Utils.DictionaryToString(values, ";", "=");
			Debug.Log("AdSystem: Communicator will try to send message: " + messageString);
			
			//Encode parameters to base64
			additionalData = (additionalData != null) ? additionalData : new NameValueCollection();
			string base64EncodedData = System.Convert.ToBase64String(Utils.StringToUtf8ByteArray(messageString));
			
			//Add encoded parameters and hash of these to request data
			additionalData.Add("data", base64EncodedData);
			// The s field is the SHA-1 hex of the secret key followed by the base64 text, not of
			// the raw message.
			additionalData.Add("s", GetHash(base64EncodedData));
			
			//Send data and return response
			return Web.Post(SERVER_ADDRESS, additionalData);
		}
		internal void SetModule(ECommunicatorModule id, ICommunicatorModule module)
		{
			// Names indexed by ECommunicatorModule, used only in the log messages below.
			string[] desc = {
				"DLC", "Offers", "Points",
				"Banners", "Offerwalls", "Interstitials",
				"Dortarex Interstitials", "Dortarex Offerwall",
				"Advertisers", "Events", "Saves"
			};
			
			ICommunicatorModule old = modules[(int)id];
			if (old == null && module != null)
			{
				Debug.Log("AdSystem: Communicator: " + desc[(int)id] + " module now connected to AdSystem");
			}
			else if (old != null && module != null)
			{
				Debug.Log("AdSystem: Communicator: " + desc[(int)id] + " module is already connected to AdSystem");
			}
			else if (old != null && module == null)
			{
				Debug.Log("AdSystem: Communicator: " + desc[(int)id] + " module now disconnected from AdSystem");
			}

			// Setting null empties the slot. A newly set module immediately receives the current
			// language.
			modules[(int)id] = module;
			string lang = null;
			if (modules[(int)id] != null && deviceParameters.TryGetValue("lang", out lang))
			{
				modules[(int)id].SetLanguage(lang);
			}
		}
		internal string GetHash(string data)
		{
			// SendRequest signs with this and GetValidatedData checks with it, so a reply
			// validates only if it was hashed with the same secret key.
			byte[] messageBytes = Utils.StringToUtf8ByteArray(parameters.secretKey + data);
			byte[] hash = Utils.ByteArrayToSha1(messageBytes);
			return Utils.ByteArrayToHexString(hash);
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Runs on a pool thread started by AddRefreshTask. Every path except release and lost
		/// connection schedules a follow-up through AddRefreshTask: after 60 seconds on any
		/// failure, otherwise after the server's Refresh value.
		/// </summary>
		private void RefreshSession()
		{
			//Create base family of request parameters
			bool isTestMode = false;
			lock (statesFlagsLock)
			{
				if ((stateFlags & EStateFlags.STATE_IS_RELEASED) == EStateFlags.STATE_IS_RELEASED) //scheduled refreshes end with Release
					return;
				isTestMode = (stateFlags & EStateFlags.STATE_IS_TEST_MODE) == EStateFlags.STATE_IS_TEST_MODE;
				// IsConnectedToInternet takes the same lock again, which Monitor allows on the
				// owning thread. Without a connection no follow-up is scheduled; the cancel bit
				// lets ApplicationNetworkStateChanged restart refreshing.
				if (!IsConnectedToInternet()) //check if internet connection hasn't been lost
				{
					Debug.LogWarning("AdSystem: Communicator cancel session: No internet connection!");
					stateFlags |= EStateFlags.STATE_IS_CANCELED;
					AdSystem.GetAdSystemInstance().AddCallback(() =>
					{
						listener.OnCommunicatorResponseReceiveFailed();
					});
					return;
				}
			}

			// The flags were read before this wait, so a refresh paused here still uses the
			// test-mode value read earlier.
			statesFlagsWaitHandler.WaitOne();//this is blocked if app isn't acitve

			Dictionary<string, string> container = new Dictionary<string, string>();
			Dictionary<int, int> eventsForDortarex;
			AddEventsToConsume(ref container, out eventsForDortarex);
			if (isTestMode)
			{
				AddIntegratedModulesAndProvidersData(ref container); //send data only if app is in a test mode
			}

			//Send message to server
			string response = GetValidatedData(SendRequest(ECommands.COMMAND_MAIN, true, container));
			if (response == null) //server returned error or wrong data
			{
				AdSystem.GetAdSystemInstance().AddCallback(() =>
				{
					listener.OnCommunicatorResponseReceiveFailed();
				});
				AddRefreshTask(60, false, true);
				return;
			}
			Debug.Log("AdSystem: Communicator received message: " + response);
			
			//Parse json data and refresh timeouts
			try
			{
				JSONNode serverContainer = JSON.Parse(response);
				long recvStamp = serverContainer["Stamp"].AsInt;
				// The stamp must strictly increase. An equal or older stamp is treated as a stale
				// reply and retried in 60 seconds. Because currentStamp starts at 0, any positive
				// first stamp is accepted.
				if (System.Threading.Interlocked.Read(ref currentStamp) >= recvStamp) //check if response version is valid
				{
					AdSystem.GetAdSystemInstance().AddCallback(() =>
					{
						listener.OnCommunicatorResponseReceiveFailed();
					});
					AddRefreshTask(60, false, true);
					return;
				}

				// The stamp is stored before modules refresh, so modules comparing against
				// GetTimeStamp see this response's stamp.
				System.Threading.Interlocked.Exchange(ref currentStamp, recvStamp);
				System.Threading.Interlocked.Exchange(ref stampUpdate, System.Environment.TickCount);

				lock (statesFlagsLock)
				{
					// Test mode follows the server: it is on only while the response contains a
					// TestMode key.
					stateFlags = stateFlags & ~EStateFlags.STATE_IS_TEST_MODE
						| ((serverContainer["TestMode"] != null) ? EStateFlags.STATE_IS_TEST_MODE : EStateFlags.STATE_EMPTY);
				}
				foreach (ICommunicatorModule module in modules)
				{
					if (module != null)
					{
						// Each module is isolated, so one that throws does not stop the rest or
						// the rescheduling.
						try
						{
							module.Refresh(serverContainer);
						}
						catch (System.Exception e)
						{
							Debug.LogWarning("AdSystem: Communicator caught an error while refreshing modules (" + e.Message + ")");
						}
					}
				}
				// Events sent with this request are handed back to the events module only after a
				// fresh, successful response.
				if (eventsForDortarex != null && modules[(int)ECommunicatorModule.MODULE_EVENTS] != null)
				{
					((IDortarexEventsHandler)modules[(int)ECommunicatorModule.MODULE_EVENTS]).ConsumeEventsForDortarex(eventsForDortarex);
				}
				
				AdSystem.GetAdSystemInstance().AddCallback(() =>
				{
					listener.OnCommunicatorResponseReceived();
				});
				int refreshTimeout = serverContainer["Refresh"].AsInt;
				// A missing or non-positive Refresh falls back to 60 seconds. The call is
				// recursive because this task is still counted.
				AddRefreshTask((refreshTimeout > 0) ? refreshTimeout : 60, false, true);
			}
			catch (System.Exception e)
			{
				Debug.LogWarning("AdSystem: Communicator could not handle response json(" + e.Message + ")");
				AdSystem.GetAdSystemInstance().AddCallback(() =>
				{
					listener.OnCommunicatorResponseReceiveFailed();
				});
				AddRefreshTask(60, false, true);
			}
		}

		/// <summary>
		/// Schedules RefreshSession once after delayInSec seconds by waiting on an event nothing
		/// signals, so only the timeout fires. Unforced calls are dropped while another task is
		/// pending. A recursive call is allowed a count of 1, because the running task is
		/// decremented only after RefreshSession returns: the running task at count 1 schedules its
		/// successor (count 2), then drops to 1.
		/// </summary>
		private void AddRefreshTask(long delayInSec, bool forced, bool recursive)
		{
			lock (refreshTaskCountLock)
			{
				if (forced || refreshTaskCount <= (recursive ? 1 : 0))
				{
					System.Threading.Interlocked.Increment(ref refreshTaskCount);
					System.Threading.AutoResetEvent neverSet = new System.Threading.AutoResetEvent(false);
					System.Threading.ThreadPool.RegisterWaitForSingleObject(
						neverSet, (state, timeout) =>
						{
							neverSet.Dispose(); //only its timeout is waited for, once
							RefreshSession();
							System.Threading.Interlocked.Decrement(ref refreshTaskCount);
						},
						null, System.TimeSpan.FromSeconds(delayInSec), true);
				}
			}
		}

		/// <summary>
		/// Adds events only when the events module exists and has both a non-empty event list and a
		/// non-empty store locale. The events are returned so they can be consumed after a
		/// successful refresh.
		/// </summary>
		private bool AddEventsToConsume(ref Dictionary<string, string> container, out Dictionary<int, int> events)
		{
			events = null;
			if (modules[(int)ECommunicatorModule.MODULE_EVENTS] == null)
				return false;

			Dictionary<int, int> eventsList = ((IDortarexEventsHandler)modules[(int)ECommunicatorModule.MODULE_EVENTS]).GetEventsForDortarex();
			if (eventsList == null || eventsList.Count == 0)
				return false;

			string storeLocale = ((IDortarexEventsHandler)modules[(int)ECommunicatorModule.MODULE_EVENTS]).GetStoreLocaleForDortarex();
			if (storeLocale == null || storeLocale.Length == 0)
				return false;

			// Event pairs are joined with , and : before being added.
			container.Add("events", Utils.DictionaryToString(eventsList, ",", ":"));
			container.Add("sc", storeLocale);
			events = eventsList;
			return true;
		}

		private bool AddIntegratedModulesAndProvidersData(ref Dictionary<string, string> container)
		{
			// Merges each module's per-provider parameters. When two modules report the same
			// provider, later modules in array order overwrite equal keys.
			Dictionary<string, Dictionary<string, string>> testParameters = new Dictionary<string, Dictionary<string, string>>((int)ECommunicatorModule.MODULE_SAVES + 1);
			foreach (ICommunicatorModule module in modules)
			{
				if (module == null)
					continue;

				Dictionary<string, Dictionary<string, string>> dict = module.GetParameters();
				if (dict == null)
					continue;

				foreach (KeyValuePair<string, Dictionary<string, string>> pair in dict)
				{
					Dictionary<string, string> providerContainer;
					if (testParameters.TryGetValue(pair.Key, out providerContainer))
					{
						pair.Value.ToList().ForEach(x => providerContainer[x.Key] = x.Value);
					}
					else
					{
						// Copied so that merging never alters a module's own dictionary.
						providerContainer = new Dictionary<string, string>(pair.Value);
					}
					testParameters[pair.Key] = providerContainer;
				}
			}

			if (testParameters.Count > 0)
			{
				// Sent as one JSON string under providers; nothing is added if no module reported
				// parameters.
				container.Add("providers", Utils.DictionaryToJsonString(testParameters));
				return true;
			}

			return false;
		}
		#endregion
		
		#region Private types and constants
		/// <summary>
		/// Bit flags combined in stateFlags, each tested by masking.
		/// </summary>
		[System.Flags]
		private enum EStateFlags
		{
			STATE_EMPTY = 0,
			STATE_CONNECTED_TO_INTERNET = 1 << 0,
			STATE_IS_TEST_MODE = 1 << 1,
			STATE_IS_STARTED = 1 << 2,
			STATE_IS_STOPPED = 1 << 3,
			STATE_IS_CANCELED = 1 << 4,
			STATE_IS_RELEASED = 1 << 5
		}

		#endregion
	}
	
}
