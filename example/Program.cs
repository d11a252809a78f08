/*
 * Runs the ad system outside the engine, playing both the engine and the game. AdSystem.Awake runs
 * before the Communicator and its modules are built, and AdSystem.Start runs before
 * Communicator.Start. The run then plays ten frames a second for SECONDS seconds. Callbacks that
 * the ad system queues through AddCallback run inside AdSystem.Update, so every "game:" line
 * prints on this thread during the frame loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using adsystem;

//The example: it does the engine's part (Unity's calls on the AdSystem component) and the game's part
//(a Communicator with its modules), and prints each callback that the ad system makes
class Game : ICommunicator, IOffers, IPoints
{
	private static Communicator communicator = null;
	private readonly List<string> refused = new List<string>();

	static void Main(string[] args)
	{
		// The first five arguments are positional; options are read from index 5 on.
		if (args.Length < 5)
		{
			Console.WriteLine("usage: APP_ID SECRET_KEY LANGUAGE VERSION SECONDS [--flurry KEY] [--dortarex] [--refuse NAME]..."
				+ " [--language LANGUAGE] [--invite MY_FB_ID FRIEND_FB_ID] [--error MESSAGE] [--event ID]... [--store-locale LOCALE]");
			return;
		}
		Game game = new Game();
		Advertisers.Params advertisers = new Advertisers.Params();
		List<int> events = new List<int>();
		string language = null, myFbId = null, friendFbId = null, error = null, storeLocale = null;
		// Options that take a value read it with ++i, so the loop steps over it. An option given
		// last without its value throws IndexOutOfRangeException.
		for (int i = 5; i < args.Length; ++i)
		{
			switch (args[i])
			{
			case "--flurry": advertisers.flurryApiKey = args[++i]; break;
			case "--dortarex": advertisers.dortarexInit = true; break;
			case "--refuse": game.refused.Add(args[++i]); break;
			case "--language": language = args[++i]; break;
			case "--invite": myFbId = args[++i]; friendFbId = args[++i]; break;
			case "--error": error = args[++i]; break;
			// Repeats are counted: "--event 3 --event 3" records id 3 twice. A value that isn't a
			// number makes int.Parse throw.
			case "--event": events.Add(int.Parse(args[++i])); break;
			case "--store-locale": storeLocale = args[++i]; break;
			default: Console.WriteLine("unknown argument " + args[i]); return;
			}
		}

		//What Unity does first: the component wakes
		AdSystem adSystem = new AdSystem();
		adSystem.Awake();

		//What the game does: a Communicator and its modules
		communicator = new Communicator(game, new Communicator.Params { appId = args[0], secretKey = args[1], language = args[2], appVersion = args[3] });
		// Only the Events module is kept in a local, because it is fed the recorded events and the
		// store locale below.
		new Offers(communicator, game);
		new Points(communicator, game);
		new Advertisers(communicator, advertisers);
		Events dortarexEvents = new Events(communicator);
		events.ForEach(dortarexEvents.AddEvent);
		dortarexEvents.SetStoreLocale(storeLocale);
		communicator.SetLanguage(language);
		if (myFbId != null)
			communicator.SetFacebookID(myFbId);

		adSystem.Start();
		communicator.Start();
		if (myFbId != null)
			communicator.InviteFacebookFriend(friendFbId, (int)EPointsTypes.POINTS_DEFAULT);
		if (error != null)
			communicator.ReportError(error);

		//The engine's frames, with the game sent to the background for a second mid-run
		int updates = int.Parse(args[4]) * 10;
		for (int update = 0; update < updates; ++update)
		{
			// Listeners get ApplicationDeactivated, then ApplicationActivated a second later.
			if (update == updates / 2)
			{
				adSystem.OnApplicationPause(true);
				Thread.Sleep(1000);
				adSystem.OnApplicationPause(false);
			}
			adSystem.Update();
			Thread.Sleep(100);
		}
		adSystem.OnApplicationQuit();
	}

	void ICommunicator.OnCommunicatorResponseReceived()
	{
		// The communicator is static so that these instance callbacks can reach it.
		Console.WriteLine("game: session answered, server time " + communicator.GetServerTime() + (communicator.IsTestMode() ? " (test mode)" : ""));
	}

	void ICommunicator.OnCommunicatorResponseReceiveFailed()
	{
		Console.WriteLine("game: session request failed");
	}

	void ICommunicator.OnCommunicatorFacebookInviteResponseReceived(EFacebookInviteStatus status)
	{
		Console.WriteLine("game: facebook invite " + status);
	}

	void IOffers.OnOffersUpdate(int id, int type, int timeLeft, string data)
	{
		Console.WriteLine("game: offer " + id + " of type " + type + ", " + timeLeft + " s left: " + data);
	}

	void IOffers.OnOffersUpdateNext(int type, int timeUntilStart)
	{
		Console.WriteLine("game: next offer of type " + type + " in " + timeUntilStart + " s");
	}

	void IOffers.OnOffersExpired()
	{
		Console.WriteLine("game: offer expired");
	}

	bool IPoints.OnPointsReceived(string name, int count, int type)
	{
		// Returning false refuses the points; names come from the --refuse options, which may
		// repeat.
		bool accepted = !refused.Contains(name);
		Console.WriteLine("game: " + count + " " + name + " (type " + type + ") " + (accepted ? "accepted" : "refused"));
		return accepted;
	}
}
