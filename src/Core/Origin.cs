using System;

namespace Wherefrom.Core
{
    /// <summary>
    /// Where one file came from, as the Zone.Identifier record beside it says. Properties, not
    /// fields, because the file list binds Origin.Site.
    /// </summary>
    public class Origin
    {
        /// <summary>The ZoneId; -1 when there is no record or it names no zone.</summary>
        public int Zone { get; private set; } = -1;
        /// <summary>ReferrerUrl: the page the download started from.</summary>
        public string PageUrl { get; private set; }
        /// <summary>HostUrl: the file's own address.</summary>
        public string FileUrl { get; private set; }
        /// <summary>
        /// A record exists, so Windows knows the file came from outside even when no site was
        /// recorded.
        /// </summary>
        public bool HasMark { get; private set; }

        // The page wins, but only a web page names a site; about:internet and blob: name none.
        public string Host { get { return HostOf(PageUrl, true) ?? HostOf(FileUrl, false); } }
        public string Site { get { return Sites.Name(Host, HostOf(FileUrl, false)); } }
        public bool Known { get { return Site != null; } }

        public string ZoneName
        {
            get
            {
                switch (Zone)
                {
                    case -1: return "None recorded";
                    case 0: return "This computer";
                    case 1: return "Local intranet";
                    case 2: return "Trusted sites";
                    case 3: return "Internet";
                    case 4: return "Restricted sites";
                    default: return "Zone " + Zone;
                }
            }
        }

        public static Origin Read(string path)
        {
            var o = new Origin();
            var text = Native.ReadStream(path, "Zone.Identifier", 65536);
            if (text == null) return o;
            o.HasMark = true;
            // INI text: "[ZoneTransfer]" then key=value lines; anything else is ignored.
            foreach (var line in text.Split('\n'))
            {
                var eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                if (key.Equals("ZoneId", StringComparison.OrdinalIgnoreCase) && int.TryParse(value, out var zone)) o.Zone = zone;
                else if (key.Equals("ReferrerUrl", StringComparison.OrdinalIgnoreCase)) o.PageUrl = value;
                else if (key.Equals("HostUrl", StringComparison.OrdinalIgnoreCase)) o.FileUrl = value;
            }
            return o;
        }

        static string HostOf(string url, bool webOnly)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host.Length == 0) return null;
            if (webOnly && u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            return u.Host;
        }
    }
}
