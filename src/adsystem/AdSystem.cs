using UnityEngine;
using System.Collections.Generic;

namespace adsystem
{
	//------------------------AdSystem------------------------
	//The component that the engine calls: it runs queued callbacks on the game's thread and relays the engine's messages
	public class AdSystem : MonoBehaviour
	{
		#region Public variables
		public EExecuteCallbacks executeCallbacks = EExecuteCallbacks.EXECUTE_CALLBACK_ALL;
		#endregion

		#region Private variables
		private static AdSystem instance = null;
		private readonly Queue<System.Action> callbacks = new Queue<System.Action>();
		private readonly List<IAdSystemNotification> listeners = new List<IAdSystemNotification>();
		private NetworkReachability reachability = NetworkReachability.NotReachable;
		#endregion

		#region Public methods
		public static AdSystem GetAdSystemInstance()
		{
			return instance;
		}

		//May be called from any thread: the callback runs on the game's thread in a later Update
		public void AddCallback(System.Action callback)
		{
			lock (callbacks)
			{
				callbacks.Enqueue(callback);
			}
		}

		public void AddListener(IAdSystemNotification listener)
		{
			lock (listeners)
			{
				if (!listeners.Contains(listener))
					listeners.Add(listener);
			}
			listener.ApplicationNetworkStateChanged(reachability != NetworkReachability.NotReachable);
		}

		public void RemoveListener(IAdSystemNotification listener)
		{
			lock (listeners)
			{
				listeners.Remove(listener);
			}
		}
		#endregion

		#region Engine messages
		public void Awake()
		{
			instance = this;
			reachability = Application.internetReachability;
		}

		public void Start()
		{
			Notify(listener => listener.ApplicationLaunching());
		}

		public void Update()
		{
			NetworkReachability current = Application.internetReachability;
			if (current != reachability)
			{
				reachability = current;
				Notify(listener => listener.ApplicationNetworkStateChanged(current != NetworkReachability.NotReachable));
			}
			Notify(listener => listener.ApplicationUpdate());

			//EXECUTE_CALLBACK_ALL (-1) never counts down to 0, so it runs all; EXECUTE_CALLBACK_NONE runs none
			for (int left = (int)executeCallbacks; left != 0; --left)
			{
				System.Action callback;
				lock (callbacks)
				{
					if (!callbacks.TryDequeue(out callback))
						break;
				}
				callback();
			}
		}

		public void OnApplicationPause(bool pauseStatus)
		{
			if (pauseStatus)
				Notify(listener => listener.ApplicationDeactivated());
			else
				Notify(listener => listener.ApplicationActivated());
		}

		public void OnApplicationQuit()
		{
			Notify(listener => listener.ApplicationClosing());
		}
		#endregion

		#region Private methods
		//Walks a copy, since a listener may remove itself (closing releases the Communicator)
		private void Notify(System.Action<IAdSystemNotification> message)
		{
			IAdSystemNotification[] copy;
			lock (listeners)
			{
				copy = listeners.ToArray();
			}
			foreach (IAdSystemNotification listener in copy)
				message(listener);
		}
		#endregion
	}
}
