using System;

namespace ManicTime.Client.Plugins.EdgeChromium;

public static class EdgeChromiumHelper
{
	/// <summary>
	/// True for the process of the Chromium-based Edge browser.
	/// </summary>
	public static bool IsEdgeChromium(string processName)
	{
		return string.Equals(processName, "msedge", StringComparison.OrdinalIgnoreCase);
	}
}
