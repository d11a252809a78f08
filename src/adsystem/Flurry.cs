/*
 * Starts a Flurry session with the API key from the parameters and keeps the key, so GetParameters
 * can report it under "ApiKey". Release ends the session.
 */
using System.Collections.Generic;

namespace adsystem
{
	//------------------------Flurry------------------------
	//Adapter of the Flurry SDK for Advertisers
	public class Flurry : IAdvertisersService
	{
		public interface IParams
		{
			string GetFlurryApiKey();
		}

		private readonly string apiKey = null;

		/// <summary>
		/// Private, so an instance only exists once Initialize has started the session.
		/// </summary>
		private Flurry(string apiKey)
		{
			this.apiKey = apiKey;
		}

		public static IAdvertisersService Initialize(IParams parameters)
		{
			string apiKey = parameters.GetFlurryApiKey();
			FlurrySDK.FlurryAgent.StartSession(apiKey);
			return new Flurry(apiKey);
		}

		void IAdvertisersService.Release()
		{
			FlurrySDK.FlurryAgent.EndSession();
		}

		Dictionary<string, string> IAdvertisersService.GetParameters()
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("ApiKey", apiKey);
			return parameters;
		}
	}
}
