// Stand-in for DevExpress reporting's report and control classes (commercial, not served): a
// report is a tree of named controls whose layout is saved to XML (one element per control, named
// by its type) and loaded back; only the members that the project's report code calls.
using System.Xml.Linq;

namespace DevExpress.XtraReports.UI
{
    public class XRControl
    {
        public string? Name { get; set; }
        public List<XRControl> Controls { get; } = new();

        internal virtual XElement ToXml()
        {
            return new XElement(GetType().Name, new XAttribute(nameof(Name), Name ?? ""), Controls.Select(x => x.ToXml()));
        }

        internal virtual void FromXml(XElement element)
        {
            Name = (string?)element.Attribute(nameof(Name));
            Controls.Clear();
            foreach (var child in element.Elements())
            {
                XRControl control = child.Name.LocalName switch
                {
                    nameof(XRLabel) => new XRLabel(),
                    nameof(XRControl) => new XRControl(),
                    _ => throw new InvalidDataException($"Unknown control type {child.Name.LocalName} in the layout")
                };
                control.FromXml(child);
                Controls.Add(control);
            }
        }
    }

    public class XRLabel : XRControl
    {
        public string? Text { get; set; }

        internal override XElement ToXml()
        {
            var element = base.ToXml();
            element.Add(new XAttribute(nameof(Text), Text ?? ""));
            return element;
        }

        internal override void FromXml(XElement element)
        {
            base.FromXml(element);
            Text = (string?)element.Attribute(nameof(Text));
        }
    }

    public class XtraReport : XRControl
    {
        /// <summary>Writes the layout as XML to the stream, leaving it open.</summary>
        public void SaveLayoutToXml(Stream stream)
        {
            new XDocument(ToXml()).Save(stream);
        }

        /// <summary>Replaces this report's name and controls with the layout read from the stream.</summary>
        public void LoadLayout(Stream stream)
        {
            var element = XDocument.Load(stream).Root!;
            if (element.Name.LocalName != nameof(XtraReport))
            {
                throw new InvalidDataException("The stream holds no report layout");
            }
            FromXml(element);
        }

        /// <summary>A new report from the layout in the stream. The stand-in's layouts hold nothing
        /// that would be blocked, so the second argument changes nothing here.</summary>
        public static XtraReport FromXmlStream(Stream stream, bool loadUntrustedContent)
        {
            var report = new XtraReport();
            report.LoadLayout(stream);
            return report;
        }

        /// <summary>The first control with that name among the report's controls, and among
        /// theirs when recursive; null when there is none.</summary>
        public XRControl? FindControl(string name, bool recursive)
        {
            var level = Controls.ToList();
            while (level.Count > 0)
            {
                var found = level.FirstOrDefault(x => x.Name == name);
                if (found != null || !recursive)
                {
                    return found;
                }
                level = level.SelectMany(x => x.Controls).ToList();
            }
            return null;
        }
    }
}
