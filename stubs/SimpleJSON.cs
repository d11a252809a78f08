// Stand-in for the SimpleJSON library, which no package registry serves: the members that the ad system
// calls, with the parsing handed on to System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

#pragma warning disable 660, 661
namespace SimpleJSON
{
	public class JSONNode
	{
		//null for a key that the object doesn't hold
		protected readonly JsonElement? element;

		public JSONNode(JsonElement? element)
		{
			this.element = element;
		}

		public JSONNode this[string key]
		{
			get
			{
				JsonElement value;
				return new JSONNode((element?.ValueKind == JsonValueKind.Object && element.Value.TryGetProperty(key, out value)) ? value : null);
			}
		}

		public string Value
		{
			get
			{
				if (element == null || element.Value.ValueKind == JsonValueKind.Null)
					return "";
				return (element.Value.ValueKind == JsonValueKind.String) ? element.Value.GetString() : element.Value.GetRawText();
			}
		}

		public int AsInt
		{
			get
			{
				int value;
				return int.TryParse(Value, out value) ? value : 0;
			}
		}

		public JSONArray AsArray
		{
			get { return (element?.ValueKind == JsonValueKind.Array) ? new JSONArray(element.Value) : null; }
		}

		//An absent key compares equal to null
		public static bool operator ==(JSONNode node, object other)
		{
			return (other == null) ? (node is null || node.element == null) : ReferenceEquals(node, other);
		}

		public static bool operator !=(JSONNode node, object other)
		{
			return !(node == other);
		}
	}

	public class JSONArray : JSONNode, IEnumerable<JSONNode>
	{
		public JSONArray(JsonElement element) : base(element)
		{
		}

		public int Count
		{
			get { return element.Value.GetArrayLength(); }
		}

		public IEnumerator<JSONNode> GetEnumerator()
		{
			return element.Value.EnumerateArray().Select(item => new JSONNode(item)).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public static class JSON
	{
		//Throws on malformed text
		public static JSONNode Parse(string text)
		{
			return new JSONNode(JsonSerializer.Deserialize<JsonElement>(text));
		}
	}
}
