/*
 * Tests that drive AdSystem's engine messages by hand and use a Game object that records what it
 * is told, while a Backend fixture answers according to a data file and collects the lines it
 * prints. xUnit builds a fresh instance of this class for each test, but the Backend, Application
 * and SystemInfo are shared, so the constructor resets them first. Pump repeatedly calls Update,
 * which relays reachability changes and runs callbacks queued through AddCallback; the tests wait
 * on those results rather than sleeping for a fixed time. Each test writes the data file to choose
 * what the back end answers next.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using adsystem;
using SimpleJSON;
using UnityEngine;
using Xunit;

//Each test plays the engine (AdSystem's messages) and the game (a Communicator and its modules) as the example does,
//against the back-end stand-in over HTTP on 127.0.0.1
public class AdSystemTests : IClassFixture<Backend>
{
	private readonly Backend backend;
	private readonly AdSystem adSystem = new AdSystem();
	private readonly Game game = new Game();
	private readonly int outputMark;

	public AdSystemTests(Backend backend)
	{
		this.backend = backend;
		// The fixture's output builds up across tests, so BackendSaid skips every line printed
		// before this mark.
		outputMark = backend.Output.Length;
		// These are static, so a value that an earlier test changed would otherwise carry over
		// into this one.
		Application.platform = RuntimePlatform.LinuxPlayer;
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		// Awake makes this AdSystem the static instance and records the current reachability, and
		// it must run before Start and before any Communicator is built.
		adSystem.Awake();
		adSystem.Start();
		System.IO.File.WriteAllText(backend.dataFile, "{}");
	}

	private Communicator NewCommunicator(string secretKey = Backend.SECRET)
	{
		return new Communicator(game, new Communicator.Params { appId = "7", secretKey = secretKey, language = "en", appVersion = "1.0" });
	}

	//Runs the engine's frames until done holds, ten seconds at most
	private void Pump(Func<bool> done)
	{
		Stopwatch waited = Stopwatch.StartNew();
		while (!done() && waited.ElapsedMilliseconds < 10000)
		{
			adSystem.Update();
			Thread.Sleep(10);
		}
		// When the ten seconds run out without done holding, this fails the test instead of
		// letting it hang.
		Assert.True(done());
	}

	//Sends the game to the background and back, which refreshes the session at once
	private void Refresh()
	{
		// The loop below waits for the count to rise above its current value, so Refresh works
		// whatever number of answers came before.
		int received = game.Count("received");
		adSystem.OnApplicationPause(true);
		adSystem.OnApplicationPause(false);
		Pump(() => game.Count("received") > received);
	}

	private string[] BackendSaid(string prefix)
	{
		return backend.Output.Skip(outputMark).Where(line => line.StartsWith(prefix)).ToArray();
	}

	[Fact]
	public void UpdateRunsQueuedCallbacksInOrderUnlessSetToNone()
	{
		string ran = "";
		adSystem.AddCallback(() => ran += "1");
		adSystem.AddCallback(() => ran += "2");
		// EXECUTE_CALLBACK_NONE makes the loop start at 0, so the first Update leaves both
		// callbacks queued; the next Update then runs them in the order they were added.
		adSystem.executeCallbacks = EExecuteCallbacks.EXECUTE_CALLBACK_NONE;
		adSystem.Update();
		Assert.Equal("", ran);
		adSystem.executeCallbacks = EExecuteCallbacks.EXECUTE_CALLBACK_ALL;
		adSystem.Update();
		Assert.Equal("12", ran);
	}

	[Fact]
	public void EngineMessagesReachTheCommunicator()
	{
		//Offline from the start: the session is cancelled, and starts once the connection is back
		Application.internetReachability = NetworkReachability.NotReachable;
		// Update relays the change from reachable to offline, and a listener added after this
		// hears false at once from AddListener.
		adSystem.Update();
		Communicator communicator = NewCommunicator();
		communicator.Start();
		Pump(() => game.Count("failed") == 1);
		// Carrier data counts as online, because only NotReachable is treated as offline.
		Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
		Pump(() => game.Count("received") == 1);

		//Back from the background, the session is refreshed
		Refresh();

		//Once the game quits, the Communicator hears no more
		adSystem.OnApplicationQuit();
		Application.internetReachability = NetworkReachability.NotReachable;
		// Update relays this change, yet the assert below expects the Communicator to still report
		// a connection.
		adSystem.Update();
		Assert.True(communicator.IsConnectedToInternet());
	}

	[Fact]
	public void DeviceIdentityFollowsThePlatform()
	{
		SystemInfo.deviceUniqueIdentifier = "abc";
		Application.platform = RuntimePlatform.Android;
		Communicator android = NewCommunicator();
		Assert.Equal(EMarket.MARKET_GOOGLE, android.GetMarketType());
		Assert.Equal("abc", android.GetDeviceID());

		//On iPhone the SHA-1 of the identifier, before iOS 7 of the MAC address
		Application.platform = RuntimePlatform.IPhonePlayer;
		// IosVersion reads 8.1 from this text, which is 7 or above, so the hash is taken of the
		// identifier "abc".
		SystemInfo.operatingSystem = "iPhone OS 8.1";
		Communicator iphone = NewCommunicator();
		Assert.Equal(EMarket.MARKET_APPLE, iphone.GetMarketType());
		Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", iphone.GetDeviceID());
		SystemInfo.operatingSystem = "iPhone OS 6.1";
		// The expected value is built the same way the id is: the MAC address's base-16 text is
		// turned into bytes, hashed with SHA-1, and written as lower-case hex.
		string macHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(Convert.FromHexString(Utils.GetMacAddress())));
		Assert.Equal(macHash, NewCommunicator().GetDeviceID());
	}

	[Fact]
	public void SessionRefreshSetsServerTime()
	{
		Communicator communicator = NewCommunicator();
		communicator.Start();
		Pump(() => game.Count("received") == 1);
		// This range allows for clock difference between the two sides: up to 5 seconds behind and
		// 60 ahead.
		Assert.InRange(communicator.GetServerTime(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
	}

	[Fact]
	public void WronglySignedAnswerFails()
	{
		// With a different secret the answer's signature doesn't match, so the session fails and
		// the server time stays at 0.
		Communicator communicator = NewCommunicator("another-secret");
		communicator.Start();
		Pump(() => game.Count("failed") == 1);
		Assert.Equal(0, game.Count("received"));
		Assert.Equal(0, communicator.GetServerTime());
	}

	[Fact]
	public void OffersReportUpdateNextAndExpiryOnce()
	{
		System.IO.File.WriteAllText(backend.dataFile, "{\"OfferUID\": 9, \"OfferID\": 3, \"OfferTime\": 60, \"NextOfferID\": 4, \"NextOfferTime\": 120, \"OfferData\": \"half\"}");
		Communicator communicator = NewCommunicator();
		new Offers(communicator, game);
		communicator.Start();
		Pump(() => game.Count("received") == 1);
		Assert.Equal(new[] { "offer 9 3 60 half", "next 4 120", "received" }, game.calls);

		// An OfferID of 0 over two refreshes must report the expiry only once.
		System.IO.File.WriteAllText(backend.dataFile, "{\"OfferID\": 0}");
		Refresh();
		Refresh();
		Assert.Equal(1, game.Count("expired"));
	}

	[Fact]
	public void AcceptedPointsAreConsumedRefusedAreNot()
	{
		System.IO.File.WriteAllText(backend.dataFile, "{\"rewards\": [{\"name\": \"gold\", \"count\": 5}, {\"name\": \"gems\", \"count\": 2, \"type\": 1}]}");
		// The game refuses gems, so only gold goes back to be consumed.
		game.refused = "gems";
		Communicator communicator = NewCommunicator();
		ICommunicatorModule points = new Points(communicator, game);
		communicator.Start();
		Pump(() => BackendSaid("consume:").Length == 1);
		Assert.Equal("consume: gold:5", BackendSaid("consume:")[0]);
		Assert.Equal(1, game.Count("points gems"));

		//An answer that brings as many rewards while a batch waits for the game leaves that batch to be consumed
		Refresh();
		JSONNode silver = JSON.Parse("{\"rewards\": [{\"name\": \"silver\", \"count\": 3}]}");
		// With callbacks held back, both refreshes arrive while the first silver batch is still
		// waiting for the game.
		adSystem.executeCallbacks = EExecuteCallbacks.EXECUTE_CALLBACK_NONE;
		points.Refresh(silver);
		points.Refresh(silver);
		adSystem.executeCallbacks = EExecuteCallbacks.EXECUTE_CALLBACK_ALL;
		Pump(() => BackendSaid("consume:").Length == 2);
		Assert.Equal("consume: silver:3", BackendSaid("consume:")[1]);
		Assert.Equal(1, game.Count("points silver"));

		//A consume that fails leaves the rewards pending, so answers that bring them again don't grant them twice
		Refresh();
		System.IO.File.WriteAllText(backend.dataFile, "not json");
		for (int i = 0; i < 20; ++i)
		{
			points.Refresh(silver);
			adSystem.Update();
			Thread.Sleep(50);
		}
		// The twenty repeated answers add no silver beyond the two grants already counted.
		Assert.Equal(2, game.Count("points silver"));
	}

	[Fact]
	public void ProvidersReachTheServerOnlyInTestMode()
	{
		Communicator communicator = NewCommunicator();
		new Advertisers(communicator, new Advertisers.Params { flurryApiKey = "flurry-key", dortarexInit = true });
		communicator.Start();
		Pump(() => game.Count("received") == 1);
		Refresh();
		Assert.False(communicator.IsTestMode());

		//The answer that turns test mode on comes first, so the request after it sends them
		System.IO.File.WriteAllText(backend.dataFile, "{\"TestMode\": true}");
		Refresh();
		Assert.True(communicator.IsTestMode());
		Refresh();
		Pump(() => BackendSaid("providers:").Length > 0);
		// Dortarex reports a null parameter set, so Flurry is the only entry in the sent JSON.
		Assert.Equal(new[] { "providers: {\"Flurry\":{\"ApiKey\":\"flurry-key\"}}" }, BackendSaid("providers:"));
	}

	[Fact]
	public void FacebookInviteReportsTheStatus()
	{
		Communicator communicator = NewCommunicator();
		communicator.SetFacebookID("me");
		communicator.InviteFacebookFriend("friend", (int)EPointsTypes.POINTS_DEFAULT);
		Pump(() => game.calls.Count == 1);
		// An empty friend id produces STATUS_UNKNOWN_ERROR; no session is started, so the test
		// waits on the call count instead.
		communicator.InviteFacebookFriend("", (int)EPointsTypes.POINTS_DEFAULT);
		Pump(() => game.calls.Count == 2);
		Assert.Equal(new[] { "invite STATUS_OK", "invite STATUS_UNKNOWN_ERROR" }, game.calls);
	}

	[Fact]
	public void ReportedErrorReachesTheServer()
	{
		// The ü checks that non-ASCII text comes through the form post unchanged.
		NewCommunicator().ReportError("crash in level 2 ü");
		Pump(() => BackendSaid("error report:").Length == 1);
		Assert.Equal("error report: crash in level 2 ü", BackendSaid("error report:")[0]);
	}

	[Fact]
	public void RecordedEventsReachTheServerOnce()
	{
		Communicator communicator = NewCommunicator();
		Events events = new Events(communicator);
		events.AddEvent(5);
		events.AddEvent(5);
		events.AddEvent(7);
		events.SetStoreLocale("en_US");
		communicator.Start();
		Pump(() => game.Count("received") == 1);
		Refresh();
		// Event 5 was added twice and 7 once; the second refresh sends nothing because
		// ConsumeEventsForDortarex removed the counts that were already sent.
		Assert.Equal(new[] { "events: 5:2,7:1" }, BackendSaid("events:"));
		Assert.Equal(new[] { "sc: en_US" }, BackendSaid("sc:"));
	}
}
