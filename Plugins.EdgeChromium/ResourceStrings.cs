/*
 * Loads every string from an embedded resource once, when StringTable.Instance is first used, and
 * serves them by numeric id. Each id is computed from the stream offset where its string starts,
 * so ids are not sequential indexes.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
	public static string GetString(int id)
	{
		return StringTable.Instance.Get(id);
	}

	/// <summary>
	/// Each char is XORed with 99 and with key. The table passes 0.
	/// </summary>
	public static string XorDecode(int key)
	{
		char[] chars = "\t\u0019\t:".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			chars[index] = (char)(chars[index] ^ 99 ^ key);
		}
		return new string(chars);
	}

	private sealed class StringTable
	{
		private static readonly StringResolver Resolver;

		public static readonly StringTable Instance;

		private readonly Dictionary<int, string> _strings;

		static StringTable()
		{
			Resolver = XorDecode;
			Instance = new StringTable();
		}

		private StringTable()
		{
			Stream stream = StreamWrapper.fc(Assembly.GetExecutingAssembly().GetManifestResourceStream(Resolver(0)));
			long length = stream.Length;
			BinaryReader reader = new BinaryReader(stream);
			_strings = new Dictionary<int, string>();
			while (stream.Position < length)
			{
				// The id is (offset + 94) XOR 34005, so a string at offset 0 gets 33931. A
				// repeated id would make Add throw ArgumentException.
				_strings.Add(((int)stream.Position + 94) ^ 34005, reader.ReadString());
			}
		}

		public string Get(int id)
		{
			// An unknown id throws KeyNotFoundException.
			return _strings[id];
		}
	}

	private delegate string StringResolver(int key);
}
