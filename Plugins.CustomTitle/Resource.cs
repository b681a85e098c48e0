using System.IO;

namespace Plugins.CustomTitle;

/// <summary>
/// The default rules file shipped with the plugin, embedded as Resource.txt.
/// </summary>
internal static class Resource
{
	private static string _text;

	public static string Text
	{
		get
		{
			if (_text == null)
			{
				using var reader = new StreamReader(typeof(Resource).Assembly.GetManifestResourceStream("Plugins.CustomTitle.Resource.txt")!);
				_text = reader.ReadToEnd();
			}
			return _text;
		}
	}
}
