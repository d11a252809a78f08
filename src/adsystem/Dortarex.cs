using System.Collections.Generic;

namespace adsystem
{
	//------------------------Dortarex------------------------
	//Adapter of the Dortarex SDK for Advertisers
	public class Dortarex : IAdvertisersService
	{
		public interface IParams
		{
			bool InitializeDortarex();
		}

		public static IAdvertisersService Initialize(IParams parameters)
		{
			DortarexSDK.Dortarex.Init();
			return new Dortarex();
		}

		void IAdvertisersService.Release()
		{
			DortarexSDK.Dortarex.Shutdown();
		}

		//Dortarex is started with nothing to report
		Dictionary<string, string> IAdvertisersService.GetParameters()
		{
			return null;
		}
	}
}
