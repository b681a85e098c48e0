/*
 * Pairs a jump-list automatic destination with a point in time, both set once at construction and
 * read-only afterwards.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
	public AutomaticDestination AutomaticDestination { get; }

	public DateTime Timestamp { get; }

	public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
	{
		AutomaticDestination = automaticDestination;
		Timestamp = timestamp;
	}
}
