using UnityEngine;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace adsystem
{
	//------------------------Web------------------------
	public static class Web
	{
		private static readonly System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

		//Sends the form as a POST and returns the body of the answer, or null when the request fails
		public static string Post(string url, NameValueCollection form)
		{
			try
			{
				System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(
					form.AllKeys.Select(key => new KeyValuePair<string, string>(key, form[key])));
				System.Net.Http.HttpResponseMessage response = client.PostAsync(url, content).Result;
				return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
			}
			catch (System.Exception e)
			{
				Debug.LogWarning("AdSystem: Web: request to " + url + " failed (" + (e.InnerException ?? e).Message + ")");
				return null;
			}
		}
	}
}
