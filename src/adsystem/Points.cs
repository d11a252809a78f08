/*
 * Turns reward lists from server refreshes into listener callbacks and reports the accepted
 * amounts back as a consume request. Refresh claims a batch by setting callbacksCount to the
 * number of rewards, then queues one AdSystem callback per reward; each callback records its
 * outcome through ProcessPoints. Once every outcome is in, the positive ones are sent to the
 * server on a pool thread, retried every minute until a validated reply arrives. The reply's stamp
 * is then stored, so refreshes whose stamps are not newer are ignored, and refreshes are also
 * skipped while a batch is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using SimpleJSON;

namespace adsystem
{
	//------------------------Points------------------------
	public class Points : ICommunicatorModule
	{
		#region Private variables
		
		private readonly IPoints listener = null;
		private readonly Communicator communicator = null;
		
		/// <summary>
		/// Number of rewards in the batch being processed; zero means no batch is pending.
		/// </summary>
		private int callbacksCount = 0;
		
		/// <summary>
		/// Server stamp of the last confirmed consume reply.
		/// </summary>
		private long lastConsumeTimestamp = 0;
		
		/// <summary>
		/// Outcomes collected from reward callbacks; the list also serves as the lock object.
		/// </summary>
		private List<PointsGroup> consumed = new List<PointsGroup>();
		
		#endregion
		
		#region Constructor and destructor
		
		public Points(Communicator communicator, IPoints iPoints) {
			listener = iPoints;
			this.communicator = communicator;
			// Registering lets the communicator call Refresh and Release on this module.
			communicator.SetModule(ECommunicatorModule.MODULE_POINTS, this);
		}
		
		#endregion
		
		#region Communicator methods
		
		void ICommunicatorModule.Start()
		{
		}
		
		void ICommunicatorModule.Release()
		{
			// Frees the points slot in the communicator.
			communicator.SetModule(ECommunicatorModule.MODULE_POINTS, null);
		}

		void ICommunicatorModule.Refresh(JSONNode json)
		{
			try {
				JSONArray rewards = json["rewards"].AsArray;
				lock (consumed) {
					//CHECK:does container with that timestamp was processed by this module
					if (Interlocked.Read(ref lastConsumeTimestamp) >= communicator.GetTimeStamp()) {
						return;
					}
					if (rewards == null) {
						return;
					}
					//CHECK:does app process another refresh
					if (Interlocked.CompareExchange(ref callbacksCount, rewards.Count, 0) != 0) {
						return;
					}
				}

				// Stores the batch size that ProcessPoints compares against.
				Interlocked.Exchange(ref callbacksCount, rewards.Count);
				foreach (JSONNode reward in rewards) {
					string rewardName = reward["name"].Value;
					int rewardCount = reward["count"].AsInt;
					int rewardType = reward["type"].AsInt;
					AdSystem.GetAdSystemInstance().AddCallback(() =>
					                                                  {
						int returnedPoints = 0;
						// A declined reward is still recorded, with 0 points, so the batch can
						// complete; it is left out of the consume request.
						if (listener.OnPointsReceived(rewardName, rewardCount, rewardType))
							returnedPoints = rewardCount;
						else
							UnityEngine.Debug.LogWarning("AdSystem: Points: Points wasn't consumed!");

						ProcessPoints(rewardName, returnedPoints, rewardType);
                    });
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogWarning("AdSystem: Points: Exception occured while parsing response: " + e.Message);
			}
		}

		void ICommunicatorModule.SetLanguage(string lang)
		{
		}
		
		Dictionary<string, Dictionary<string, string>> ICommunicatorModule.GetParameters()
		{
			return null;
		}
		#endregion
		
		#region Private classes
		
		/// <summary>
		/// One reward outcome: name, type and the points actually accepted.
		/// </summary>
		private class PointsGroup
		{
			public int points;
			public int type;
			public string name;
			public PointsGroup()
			{
			}
		}
		
		#endregion
		
		#region Private methods
		
		private void ProcessPoints(string name, int count, int type)
		{
			PointsGroup container = new PointsGroup();
			container.name = name;
			container.points = count;
			container.type = type;
			consumed.Add(container);
			
			List<PointsGroup> cons = null;
			lock (consumed) {
				//CHECK:is all callbacks processed with received container
				if (callbacksCount != consumed.Count) {
					return;
				}
				
				//List for consume rewards with not null points count
				cons = new List<PointsGroup>();
				foreach (PointsGroup v in consumed) {
					if (v.points > 0)
						cons.Add(v);
				}
				consumed.Clear();
			}
			
			//All rewards are zero, nothing to consume
			if (cons.Count == 0) {
				lock (consumed) {
					Interlocked.Exchange(ref callbacksCount, 0);
				}
				return;
			}

			ThreadPool.QueueUserWorkItem((state) =>
			{
				// Each entry becomes name:points, or name:points:type when type is not 0. For
				// example, coins 5 type 0 and gems 3 type 2 give coins:5,gems:3:2.
				string rewardsString = String.Join(",", from v in cons
				                                               select String.Format(v.type == 0 ? "{0}:{1}" : "{0}:{1}:{2}", v.name, v.points, v.type));

				Dictionary<string, string> request = new Dictionary<string, string>();
				request.Add("consume", rewardsString);

				long currentStamp = 0;

				string response = communicator.SendRequest(ECommands.COMMAND_MAIN, true, request);
				string validatedResponse = communicator.GetValidatedData(response);
				//Not consumed: the rewards stay pending, so no refresh grants them again, and the consume is sent again
				while (validatedResponse == null) {
					Thread.Sleep(60 * 1000);
					validatedResponse = communicator.GetValidatedData(communicator.SendRequest(ECommands.COMMAND_MAIN, true, request));
				}
				try {
					JSONNode json = JSON.Parse(validatedResponse);
					// A parse failure leaves the stamp at 0.
					currentStamp = json["Stamp"].AsInt;
				} catch (Exception) {}

				lock (consumed) {
					// Refreshes whose stamp is not above this reply's stamp are then skipped, and
					// resetting callbacksCount to 0 allows the next batch.
					Interlocked.Exchange(ref lastConsumeTimestamp, currentStamp);
					Interlocked.Exchange(ref callbacksCount, 0);
				}
			});
		}
		#endregion
	}
}
