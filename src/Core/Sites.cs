/*
 * Turns a download's host name into a display name, using an ordered table of host suffixes and,
 * for other hosts, a shortened base domain. It also tells whether a display name belongs to a
 * webmail service, which the scanner uses to fill the Email pile. The mail set repeats display
 * strings from the table, so renaming an entry in the table needs the same change in the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wherefrom.Core
{
    public static class Sites
    {
        // Host suffix to display name, checked in order.
        static readonly (string suffix, string name)[] Known =
        {
            ("mail.google.com", "Gmail"), ("mail-attachment.googleusercontent.com", "Gmail"),
            ("outlook.live.com", "Outlook"), ("outlook.office.com", "Outlook"), ("outlook.office365.com", "Outlook"),
            ("attachments.office.net", "Outlook"),
            ("mail.yahoo.com", "Yahoo Mail"), ("mail.proton.me", "Proton Mail"), ("mail.aol.com", "AOL Mail"),
            ("icloud.com", "iCloud"),

            ("drive.google.com", "Google Drive"), ("drive.usercontent.google.com", "Google Drive"),
            ("docs.google.com", "Google Docs"), ("doc-0-0-docs.googleusercontent.com", "Google Drive"),
            ("photos.google.com", "Google Photos"),
            ("onedrive.live.com", "OneDrive"), ("1drv.ms", "OneDrive"), ("sharepoint.com", "SharePoint"),
            ("dropbox.com", "Dropbox"), ("dropboxusercontent.com", "Dropbox"), ("wetransfer.com", "WeTransfer"),

            ("github.com", "GitHub"), ("githubusercontent.com", "GitHub"), ("objects.githubusercontent.com", "GitHub"),

            ("web.whatsapp.com", "WhatsApp"), ("whatsapp.net", "WhatsApp"),
            ("teams.microsoft.com", "Teams"), ("teams.live.com", "Teams"),
            ("discord.com", "Discord"), ("discordapp.com", "Discord"), ("discordapp.net", "Discord"),
            ("slack.com", "Slack"), ("slack-files.com", "Slack"),
            ("web.telegram.org", "Telegram"),
            ("facebook.com", "Facebook"), ("messenger.com", "Messenger"), ("fbcdn.net", "Facebook"),
            ("reddit.com", "Reddit"), ("redd.it", "Reddit"),
            ("x.com", "X"), ("twitter.com", "X"), ("twimg.com", "X"),
            ("youtube.com", "YouTube"), ("instagram.com", "Instagram"), ("cdninstagram.com", "Instagram"),

            ("amazon.com", "Amazon"), ("amazon.ca", "Amazon"),
            ("chatgpt.com", "ChatGPT"), ("claude.ai", "Claude"),
            ("canva.com", "Canva"), ("zoom.us", "Zoom"),
            ("apple.com", "Apple"), ("microsoft.com", "Microsoft"),
        };

        /// <summary>
        /// These are the display names from Known that count as webmail. iCloud is in the table but
        /// not in this set, so files from it are not put in the Email pile.
        /// </summary>
        static readonly HashSet<string> Mail = new(StringComparer.OrdinalIgnoreCase)
        {
            "Gmail", "Outlook", "Yahoo Mail", "Proton Mail", "AOL Mail"
        };

        public static bool IsWebmail(string site) => site != null && Mail.Contains(site);

        /// <summary>
        /// Site from the recorded host. Falls back to the base domain for
        /// hosts not in the list.
        /// </summary>
        public static string Name(string host, string fileHost = null)
        {
            // A null host gives null, because Lookup returns null and BaseDomain passes null
            // through.
            return Lookup(host) ?? BaseDomain(host);
        }

        static string Lookup(string host)
        {
            if (host == null) return null;
            // The first matching entry wins. The dot before the suffix means notgithub.com does
            // not match github.com, while api.github.com does.
            foreach (var (suffix, name) in Known)
                if (host == suffix || host.EndsWith("." + suffix)) return name;
            return null;
        }

        /// <summary>
        /// Last two labels, or three when the last two are a known two-part
        /// TLD. Not a full public-suffix list, but right for the common cases.
        /// </summary>
        public static string BaseDomain(string host)
        {
            if (string.IsNullOrEmpty(host)) return host;
            if (host.All(c => char.IsDigit(c) || c == '.' || c == ':')) return host; // IP
            var parts = host.Split('.');
            // A host with one or two labels comes back unchanged.
            if (parts.Length <= 2) return host;
            var two = parts[parts.Length - 2] + "." + parts[parts.Length - 1];
            // Example: files.example.co.uk ends in co.uk, so three labels remain, giving
            // example.co.uk. cdn.example.com keeps two labels, giving example.com.
            var keep = TwoPart.Contains(two) ? 3 : 2;
            return string.Join(".", parts.Skip(parts.Length - keep));
        }

        /// <summary>
        /// These are the two-label endings after which a third label is kept.
        /// </summary>
        static readonly string[] TwoPart =
        {
            "co.uk", "org.uk", "ac.uk", "gov.uk", "com.au", "net.au", "org.au", "co.nz",
            "co.jp", "com.br", "co.in", "co.za", "com.mx", "com.cn", "com.tr",
        };
    }
}
