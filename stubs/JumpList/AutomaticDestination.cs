// Stand-in of the JumpList library's automatic jump list (not served by any registry), with only the members
// the plug-ins call. It reads a plain-text stand-in of a jump-list file instead of the binary format:
// one entry a line, "<last used, ISO 8601><TAB><full path of the file>"; blank lines and lines starting
// with '#' are skipped.
using System.Globalization;
using System.Text;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    public AutomaticDestination(byte[] rawBytes, string sourceFile)
    {
        foreach (var line in Encoding.UTF8.GetString(rawBytes).Split('\n'))
        {
            var columns = line.TrimEnd('\r').Split('\t');
            if (columns.Length < 2 || columns[0].StartsWith('#'))
                continue;
            DestListEntries.Add(new DestListEntry
            {
                LastModified = DateTimeOffset.Parse(columns[0], CultureInfo.InvariantCulture),
                Path = columns[1]
            });
        }
    }

    public List<DestListEntry> DestListEntries { get; } = new();
}

public class DestListEntry
{
    public string Path { get; set; }

    public DateTimeOffset LastModified { get; set; }
}
