using System.IO;

internal static class StreamWrapper
{
	/// <summary>
	/// Hands on the resource stream it is given, as it is.
	/// </summary>
	public static Stream fc(Stream stream)
	{
		return stream;
	}
}
