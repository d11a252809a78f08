/*
 * Backend launches the Python script and reads its first output line to learn the port. Dispose
 * kills the process and deletes the temporary data file. Game stores each callback as a string in
 * calls, so tests can count them with Count. Its OnPointsReceived refuses only the name held in
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using adsystem;

//The back-end stand-in (stubs/backend.py) on a free port, with HttpClient's proxy pointed at it as http_proxy would
public sealed class Backend : IDisposable
{
	public const string SECRET = "test-secret";
	public readonly string dataFile = Path.GetTempFileName();
	private readonly Process process;
	private readonly List<string> output = new List<string>();

	public Backend()
	{
		string folder = AppContext.BaseDirectory;
		// Walks up from the build folder to the first folder holding stubs/backend.py. If there is
		// none, GetDirectoryName reaches null and Path.Combine throws.
		while (!File.Exists(Path.Combine(folder, "stubs", "backend.py")))
			folder = Path.GetDirectoryName(folder);
		ProcessStartInfo start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
		foreach (string argument in new[] { Path.Combine(folder, "stubs", "backend.py"), "0", SECRET, dataFile })
			start.ArgumentList.Add(argument);
		process = Process.Start(start);
		// The handler runs off the test's thread, hence the lock. A null Data marks the end of the
		// stream and is skipped.
		process.OutputDataReceived += (sender, line) => { lock (output) { if (line.Data != null) output.Add(line.Data); } };
		process.BeginOutputReadLine();
		Stopwatch waited = Stopwatch.StartNew();
		// Waits up to 10 s for the first line; if none arrives, Output[0] throws. The port is the
		// text after the last colon, so a line ending ":40123" gives 40123.
		while (Output.Length == 0 && waited.ElapsedMilliseconds < 10000)
			System.Threading.Thread.Sleep(10);
		System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:" + Output[0].Split(':').Last());
	}

	public string[] Output
	{
		get { lock (output) { return output.ToArray(); } }
	}

	public void Dispose()
	{
		process.Kill();
		File.Delete(dataFile);
	}
}

//The game's part: records each callback, which AdSystem.Update runs on the test's thread
public class Game : ICommunicator, IOffers, IPoints
{
	public readonly List<string> calls = new List<string>();
	public string refused = null;

	public int Count(string call)
	{
		return calls.Count(item => item == call);
	}

	void ICommunicator.OnCommunicatorResponseReceived() { calls.Add("received"); }
	void ICommunicator.OnCommunicatorResponseReceiveFailed() { calls.Add("failed"); }
	void ICommunicator.OnCommunicatorFacebookInviteResponseReceived(EFacebookInviteStatus status) { calls.Add("invite " + status); }
	void IOffers.OnOffersUpdate(int id, int type, int timeLeft, string data) { calls.Add("offer " + id + " " + type + " " + timeLeft + " " + data); }
	void IOffers.OnOffersUpdateNext(int type, int timeUntilStart) { calls.Add("next " + type + " " + timeUntilStart); }
	void IOffers.OnOffersExpired() { calls.Add("expired"); }

	bool IPoints.OnPointsReceived(string name, int count, int type)
	{
		calls.Add("points " + name);
		// With refused left null, every name is accepted.
		return name != refused;
	}
}
