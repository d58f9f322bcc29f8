using Wherefrom.Core;

namespace Wherefrom
{
    /// <summary>
    /// One row of the list on the left. Properties, since the list binds Title, CountText and
    /// IsHeader.
    /// </summary>
    public class SideEntry
    {
        public enum K { All, Header, Pile, Site, NoSite }

        public K Kind { get; set; }
        public string Title { get; set; }
        public string CountText { get; set; }
        public PileId Pile { get; set; }
        public string Site { get; set; }

        public bool IsHeader { get { return Kind == K.Header; } }
        /// <summary>The same for the same entry on every scan, so a rescan keeps what was selected.</summary>
        public string Key { get { return Kind == K.Pile ? "Pile:" + Pile : Kind == K.Site ? "Site:" + Site : Kind.ToString(); } }
    }
}
