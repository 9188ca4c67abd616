// Stand-in for Google's GData client library (Google.GData.Client), which NuGet
// does not serve. It holds only the members that GDataHelper calls: an Atom feed
// or entry parsed from a stream, with the elements of other namespaces
// (gphoto:*, media:group, georss:*) kept as XmlNodes.

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Google.GData.Client
{
    public enum AlternativeFormat
    {
        None
    }

    public class AtomFeed
    {
        private const string ATOM_NS = "http://www.w3.org/2005/Atom";

        private Service service;
        private List<AtomEntry> entries = new List<AtomEntry>();

        /// <summary>
        /// The uri argument is dropped in this stub, while the library keeps it as the feed's base
        /// address.
        /// </summary>
        public AtomFeed(Uri uri, Service service)
        {
            this.service = service;
        }

        public List<AtomEntry> Entries {
            get { return entries; }
        }

        /// read an Atom feed, or a single Atom entry, into Entries
        public void Parse(Stream stream, AlternativeFormat format)
        {
            // The format argument is ignored and the stream is always read as Atom, while the
            // library picks its parser by format.
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);

            XmlElement root = doc.DocumentElement;
            if (root.LocalName == "entry" && root.NamespaceURI == ATOM_NS) {
                entries.Add(ParseEntry(root));
                return;
            }
            foreach (XmlNode node in root.ChildNodes) {
                if (node.LocalName == "entry" && node.NamespaceURI == ATOM_NS)
                    entries.Add(ParseEntry(node));
            }
        }

        private AtomEntry ParseEntry(XmlNode node)
        {
            AtomEntry entry = new AtomEntry();
            entry.Service = service;

            foreach (XmlNode child in node.ChildNodes) {
                if (!(child is XmlElement))
                    continue;

                if (child.NamespaceURI != ATOM_NS) {
                    entry.ExtensionElements.Add(child);
                    continue;
                }

                // Only title, summary, updated and link are read from the Atom namespace; id,
                // author, content, category and the feed's own elements, which the library parses,
                // are skipped here.
                switch (child.LocalName) {
                case "title":
                    entry.Title.Text = child.InnerText;
                    break;
                case "summary":
                    entry.Summary.Text = child.InnerText;
                    break;
                case "updated":
                    entry.Updated = XmlConvert.ToDateTime(child.InnerText, XmlDateTimeSerializationMode.Utc);
                    break;
                case "link":
                    AtomLink link = new AtomLink();
                    link.Rel = ((XmlElement)child).GetAttribute("rel");
                    link.HRef = ((XmlElement)child).GetAttribute("href");
                    entry.Links.Add(link);
                    if (link.Rel == "edit")
                        entry.EditUri = link.HRef;
                    break;
                }
            }
            return entry;
        }
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; } = "";
    }

    public class AtomLink
    {
        public string Rel { get; set; }
        public string HRef { get; set; }
    }

    public class AtomEntry
    {
        public AtomTextConstruct Title { get; private set; } = new AtomTextConstruct();
        public AtomTextConstruct Summary { get; private set; } = new AtomTextConstruct();
        public DateTime Updated { get; set; }
        public string EditUri { get; set; }
        public List<AtomLink> Links { get; private set; } = new List<AtomLink>();
        public List<XmlNode> ExtensionElements { get; private set; } = new List<XmlNode>();
        public Service Service { get; set; }

        protected void CopyEntry(AtomEntry entry)
        {
            Title = entry.Title;
            Summary = entry.Summary;
            Updated = entry.Updated;
            EditUri = entry.EditUri;
            Links = entry.Links;
            ExtensionElements = entry.ExtensionElements;
            Service = entry.Service;
        }
    }
}
