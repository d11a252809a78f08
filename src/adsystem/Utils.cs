using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace adsystem
{
	//------------------------Utils------------------------
	public static class Utils
	{
		public static byte[] StringToUtf8ByteArray(string text)
		{
			return System.Text.Encoding.UTF8.GetBytes(text);
		}

		public static byte[] ByteArrayToSha1(byte[] data)
		{
			return System.Security.Cryptography.SHA1.HashData(data);
		}

		//Lower case, two digits a byte: the form in which the server signs its answers
		public static string ByteArrayToHexString(byte[] data)
		{
			return System.Convert.ToHexStringLower(data);
		}

		public static byte[] Base16StringToByteArray(string text)
		{
			return System.Convert.FromHexString(text);
		}

		//Address of the first interface that isn't loopback, as base-16 text ("" where there is none)
		public static string GetMacAddress()
		{
			NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces()
				.FirstOrDefault(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
			return (networkInterface != null) ? networkInterface.GetPhysicalAddress().ToString() : "";
		}

		//Version number in the name of the system, as "iPhone OS 6.1" gives 6.1 (0 where there is none)
		public static float IosVersion()
		{
			System.Text.RegularExpressions.Match version = System.Text.RegularExpressions.Regex.Match(SystemInfo.operatingSystem, @"\d+(\.\d+)?");
			return version.Success ? float.Parse(version.Value, System.Globalization.CultureInfo.InvariantCulture) : 0.0f;
		}

		public static string DictionaryToString<K, V>(Dictionary<K, V> dictionary, string itemSeparator, string keyValueSeparator)
		{
			return string.Join(itemSeparator, dictionary.Select(pair => pair.Key + keyValueSeparator + pair.Value));
		}

		public static string DictionaryToJsonString(Dictionary<string, Dictionary<string, string>> dictionary)
		{
			return System.Text.Json.JsonSerializer.Serialize(dictionary);
		}
	}
}
