/*
 * Loads four numeric tables (int, long, float, double) from an embedded assembly resource and
 * serves them by index, and separately decodes typed arrays from byte buffers. The private
 * TableStore is built on first use of Instance: its static constructor points Resolver at
 * GetResourceName, and the instance constructor opens the named manifest stream through
 * StreamWrapper.fc and reads every table. A table whose stored count is zero or less stays null,
 * so its getter then throws NullReferenceException.
 */
using System;
using System.IO;
using System.Reflection;

internal class DataTables
{
	public static int GetInt(int index)
	{
		return TableStore.Instance.Ints[index];
	}

	public static long GetLong(int index)
	{
		return TableStore.Instance.Longs[index];
	}

	public static float GetFloat(int index)
	{
		return TableStore.Instance.Floats[index];
	}

	public static double GetDouble(int index)
	{
		return TableStore.Instance.Doubles[index];
	}

	/// <summary>
	/// The MemoryStream is passed through StreamWrapper.fc, and the stream that call returns is
	/// disposed once ReadArray has produced the array.
	/// </summary>
	public static Array LoadArray(byte[] data)
	{
		using (Stream stream = StreamWrapper.fc(new MemoryStream(data)))
		{
			return TableStore.ReadArray(stream);
		}
	}

	/// <summary>
	/// Rebuilds the resource name by XORing each char with 89, walking from the last char to the
	/// first.
	/// </summary>
	public static string GetResourceName()
	{
		char[] chars = "1\n\u0015\u001C\r".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			chars[index] = (char)(chars[index] ^ 89);
		}
		return new string(chars);
	}

	private sealed class TableStore
	{
		private static readonly NameResolver Resolver;

		public static readonly TableStore Instance;

		internal int[] Ints;

		internal long[] Longs;

		internal float[] Floats;

		internal double[] Doubles;

		/// <summary>
		/// Resolver is assigned before Instance is created because the instance constructor calls
		/// Resolver; in the other order it would invoke a null delegate.
		/// </summary>
		static TableStore()
		{
			Resolver = GetResourceName;
			Instance = new TableStore();
		}

		private TableStore()
		{
			Stream stream = StreamWrapper.fc(Assembly.GetExecutingAssembly().GetManifestResourceStream(Resolver()));
			ReadTables(stream);
		}

		private void ReadTables(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);

			// Sections are read in a fixed order: int, long, float, double. Each count is XORed
			// with its own constant, int and long values are XORed too, and floats and doubles are
			// read as stored. Entries fill from the last index down to 0.
			int count = reader.ReadInt32() ^ 1427566405;
			if (count > 0)
			{
				Ints = new int[count];
				while (--count >= 0)
				{
					Ints[count] = reader.ReadInt32() ^ 739187473;
				}
			}

			count = reader.ReadInt32() ^ 1453610278;
			if (count > 0)
			{
				Longs = new long[count];
				while (--count >= 0)
				{
					// The Int32 constant is positive, so it widens to a long with zero high bits
					// and only the low 32 bits of each value are flipped.
					Longs[count] = reader.ReadInt64() ^ 145135656;
				}
			}

			count = reader.ReadInt32() ^ 105007256;
			if (count > 0)
			{
				Floats = new float[count];
				while (--count >= 0)
				{
					Floats[count] = reader.ReadSingle();
				}
			}

			count = reader.ReadInt32() ^ 1054500242;
			if (count > 0)
			{
				Doubles = new double[count];
				while (--count >= 0)
				{
					Doubles[count] = reader.ReadDouble();
				}
			}
		}

		/// <summary>
		/// Layout is an XORed Int32 count, a length-prefixed type name, then a kind byte. Kinds 1
		/// and 2 return byte or char arrays without resolving the type name.
		/// </summary>
		internal static Array ReadArray(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			int count = reader.ReadInt32() ^ 1484572237;
			string typeName = reader.ReadString();
			byte kind = reader.ReadByte();
			if (kind == 1)
			{
				byte[] bytes = new byte[count];
				reader.Read(bytes, 0, count);
				return bytes;
			}
			if (kind == 2)
			{
				return reader.ReadChars(count);
			}
			// Type.GetType with true throws if the type name cannot be resolved.
			Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
			FillArray(kind, array, count, reader);
			return array;
		}

		/// <summary>
		/// Kinds 3 to 13 map to BinaryReader primitives. Any other kind throws
		/// InvalidOperationException on the first element, but a count of 0 returns an empty array
		/// without checking kind.
		/// </summary>
		private static void FillArray(byte kind, Array array, int count, BinaryReader reader)
		{
			for (int i = 0; i < count; i++)
			{
				object value;
				switch (kind)
				{
				case 3:
					value = reader.ReadBoolean();
					break;
				case 4:
					value = reader.ReadDouble();
					break;
				case 5:
					value = reader.ReadInt16();
					break;
				case 6:
					value = reader.ReadInt32();
					break;
				case 7:
					value = reader.ReadInt64();
					break;
				case 8:
					value = reader.ReadSByte();
					break;
				case 9:
					value = reader.ReadSingle();
					break;
				case 10:
					value = reader.ReadUInt16();
					break;
				case 11:
					value = reader.ReadUInt32();
					break;
				case 12:
					value = reader.ReadUInt64();
					break;
				case 13:
					value = reader.ReadDecimal();
					break;
				default:
					throw new InvalidOperationException();
				}
				// SetValue throws unless the boxed value fits the element type named in the
				// stream.
				array.SetValue(value, i);
			}
		}
	}

	private delegate string NameResolver();
}
