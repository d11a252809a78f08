using System.Collections.Generic;
using SimpleJSON;

namespace adsystem
{
	//------------------------Events------------------------
	//Events that the game records for Dortarex: the session refresh sends them with the store locale
	public class Events : ICommunicatorModule, IDortarexEventsHandler
	{
		#region Private variables

		private readonly Communicator communicator = null;

		//Event id -> times recorded and not yet sent; also locks the store locale
		private readonly Dictionary<int, int> events = new Dictionary<int, int>();
		private string storeLocale = null;

		#endregion

		#region Public methods

		public Events(Communicator communicator)
		{
			this.communicator = communicator;
			communicator.SetModule(ECommunicatorModule.MODULE_EVENTS, this);
		}

		public void AddEvent(int id)
		{
			lock (events)
			{
				int count;
				events.TryGetValue(id, out count);
				events[id] = count + 1;
			}
		}

		public void SetStoreLocale(string locale)
		{
			lock (events)
			{
				storeLocale = locale;
			}
		}

		#endregion

		#region Communicator methods

		void ICommunicatorModule.Start()
		{
		}

		void ICommunicatorModule.Release()
		{
			communicator.SetModule(ECommunicatorModule.MODULE_EVENTS, null);
		}

		void ICommunicatorModule.Refresh(JSONNode json)
		{
		}

		void ICommunicatorModule.SetLanguage(string lang)
		{
		}

		Dictionary<string, Dictionary<string, string>> ICommunicatorModule.GetParameters()
		{
			return null;
		}

		#endregion

		#region Dortarex events

		//A copy, since the game may record more while the request is under way
		Dictionary<int, int> IDortarexEventsHandler.GetEventsForDortarex()
		{
			lock (events)
			{
				return new Dictionary<int, int>(events);
			}
		}

		string IDortarexEventsHandler.GetStoreLocaleForDortarex()
		{
			lock (events)
			{
				return storeLocale;
			}
		}

		//Takes off exactly what was sent: what was recorded meanwhile goes with the next refresh
		void IDortarexEventsHandler.ConsumeEventsForDortarex(Dictionary<int, int> sent)
		{
			lock (events)
			{
				foreach (KeyValuePair<int, int> pair in sent)
				{
					int left = events[pair.Key] - pair.Value;
					if (left > 0)
						events[pair.Key] = left;
					else
						events.Remove(pair.Key);
				}
			}
		}

		#endregion
	}
}
