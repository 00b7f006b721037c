/*
 * Turns one comma-separated status line into an OvpnState. The first field is a count of seconds
 * added to 1970-01-01 00:00, so a value of 90 adds 90 seconds. The next four fields are stripped
 * of spaces. A line with fewer than five fields throws, and any extra fields are ignored.
 */
using System;
using System.Globalization;

namespace EldeTra.VPNTool
{
    public class OvpnState
    {
        public static OvpnState Parse(string line)
        {
            if (line == null)
                throw new ArgumentNullException("line");
            // Int32.Parse uses the invariant culture and throws on a non-numeric or out-of-range
            // first field.
            string[] splitLine = line.Split(new char[] { ',' });
            return new OvpnState(new DateTime(1970, 01, 01, 0, 0, 0) // GMT
              .AddSeconds(Int32.Parse(splitLine[0], CultureInfo.InvariantCulture)),
              splitLine[1].Trim(' '), splitLine[2].Trim(' '), splitLine[3].Trim(' '), splitLine[4].Trim(' '));

        }

        public DateTime Time { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalIp { get; set; }
        public string RemoteIp { get; set; }


        public OvpnState(DateTime time, string name, string description, string localIp, string remoteIp)
        {
            Time = time;
            Name = name;
            Description = description;
            LocalIp = localIp;
            RemoteIp = remoteIp;
        }
    }
}
