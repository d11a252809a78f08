// Stand-in for the Unity engine (UnityEngine): only the members that the ad system calls.
// Values come from this machine and can be set, so a run can pose as Android or iPhone, or go offline.
namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message)
		{
			System.Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			System.Console.WriteLine("Warning: " + message);
		}
	}

	public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, WP8Player, LinuxPlayer }

	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application
	{
		public static RuntimePlatform platform { get; set; } = System.OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
			: System.OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

		public static NetworkReachability internetReachability { get; set; } = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()
			? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier { get; set; } = System.IO.File.Exists("/etc/machine-id")
			? System.IO.File.ReadAllText("/etc/machine-id").Trim() : System.Environment.MachineName;

		public static string deviceModel { get; set; } = System.Environment.MachineName;

		public static string operatingSystem { get; set; } = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
	}

	public class MonoBehaviour
	{
	}
}
