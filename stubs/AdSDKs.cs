// Stand-ins for the Flurry and Dortarex ad SDKs. Ad services are not rebuilt here:
// each only prints what it is asked to start and stop, so that the adapters in src/adsystem run.
namespace FlurrySDK
{
	public static class FlurryAgent
	{
		public static void StartSession(string apiKey)
		{
			System.Console.WriteLine("Flurry SDK stand-in: session started with API key " + apiKey);
		}

		public static void EndSession()
		{
			System.Console.WriteLine("Flurry SDK stand-in: session ended");
		}
	}
}

namespace DortarexSDK
{
	public static class Dortarex
	{
		public static void Init()
		{
			System.Console.WriteLine("Dortarex SDK stand-in: initialized");
		}

		public static void Shutdown()
		{
			System.Console.WriteLine("Dortarex SDK stand-in: shut down");
		}
	}
}
