// Stand-in for the public SharpKml.Core package (not served by the registry here): the subset of its KML object
// model that is used (documents, folders, placemarks, points, polygons, styles, extended data, time stamps), written
// to and read from real KML 2.2 XML.
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace SharpKml.Base
{
    /// <summary>A position; KML writes it as "longitude,latitude[,altitude]".</summary>
    public sealed class Vector
    {
        public Vector()
        {
        }

        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Vector(double latitude, double longitude, double altitude) : this(latitude, longitude) => Altitude = altitude;

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        internal string ToKml() =>
            Altitude is { } altitude
                ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Longitude, Latitude, altitude)
                : string.Format(CultureInfo.InvariantCulture, "{0},{1}", Longitude, Latitude);

        internal static Vector? FromKml(string text)
        {
            var parts = text.Split(',');
            if (parts.Length < 2)
                return null;
            var vector = new Vector(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[0], CultureInfo.InvariantCulture));
            if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var altitude))
                vector.Altitude = altitude;
            return vector;
        }
    }

    /// <summary>A KML colour, written as aabbggrr hexadecimal.</summary>
    public readonly struct Color32
    {
        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            Alpha = alpha;
            Blue = blue;
            Green = green;
            Red = red;
        }

        public byte Alpha { get; }

        public byte Blue { get; }

        public byte Green { get; }

        public byte Red { get; }

        /// <summary>Parses "aabbggrr" hexadecimal.</summary>
        public static Color32 Parse(string value)
        {
            var abgr = uint.Parse(value.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color32((byte)(abgr >> 24), (byte)(abgr >> 16), (byte)(abgr >> 8), (byte)abgr);
        }

        public override string ToString() => $"{Alpha:x2}{Blue:x2}{Green:x2}{Red:x2}";
    }
}

namespace SharpKml.Dom
{
    using SharpKml.Base;

    internal static class Kml
    {
        public static readonly XNamespace Ns = "http://www.opengis.net/kml/2.2";
        public static readonly XNamespace Gx = "http://www.google.com/kml/ext/2.2";

        public static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);

        public static double? ReadNumber(XElement parent, string name) =>
            parent.Element(Ns + name) is { } e && double.TryParse(e.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>Any KML element.</summary>
    public abstract class Element
    {
        internal abstract XElement ToXml();

        /// <summary>This element and every element under it.</summary>
        internal virtual IEnumerable<Element> Flatten()
        {
            yield return this;
        }

        internal static Element? FromXml(XElement xml) =>
            xml.Name.LocalName switch
            {
                "Document" => Container.Read(new Document(), xml),
                "Folder" => Container.Read(new Folder(), xml),
                "Placemark" => Placemark.Read(xml),
                "Style" => Style.Read(xml),
                "Point" => Point.Read(xml),
                "Polygon" => Polygon.Read(xml),
                "LinearRing" => LinearRing.Read(xml),
                _ => null
            };
    }

    /// <summary>A KML element that may carry an id.</summary>
    public abstract class KmlObject : Element
    {
        public string? Id { get; set; }

        protected XElement Start(string name, XNamespace? ns = null)
        {
            var xml = new XElement((ns ?? Kml.Ns) + name);
            if (Id is not null)
                xml.SetAttributeValue("id", Id);
            return xml;
        }

        protected static T ReadId<T>(T target, XElement xml) where T : KmlObject
        {
            target.Id = (string?)xml.Attribute("id");
            return target;
        }
    }

    public sealed class Description : Element
    {
        public string? Text { get; set; }

        internal override XElement ToXml() => new(Kml.Ns + "description", Text ?? string.Empty);
    }

    public abstract class TimePrimitive : KmlObject
    {
    }

    public sealed class Data : KmlObject
    {
        public string? Name { get; set; }

        public string? DisplayName { get; set; }

        public string? Value { get; set; }

        internal override XElement ToXml()
        {
            var xml = Start("Data");
            if (Name is not null)
                xml.SetAttributeValue("name", Name);
            if (DisplayName is not null)
                xml.Add(new XElement(Kml.Ns + "displayName", DisplayName));
            xml.Add(new XElement(Kml.Ns + "value", Value ?? string.Empty));
            return xml;
        }

        internal static Data Read(XElement xml) =>
            ReadId(new Data
            {
                Name = (string?)xml.Attribute("name"),
                DisplayName = xml.Element(Kml.Ns + "displayName")?.Value,
                Value = xml.Element(Kml.Ns + "value")?.Value
            }, xml);
    }

    public sealed class ExtendedData : Element
    {
        private readonly List<Data> _data = new();

        public IEnumerable<Data> Data => _data;

        public void AddData(Data data) => _data.Add(data);

        internal override XElement ToXml() => new(Kml.Ns + "ExtendedData", _data.Select(d => d.ToXml()));

        internal override IEnumerable<Element> Flatten() => base.Flatten().Concat(_data);

        internal static ExtendedData Read(XElement xml)
        {
            var extended = new ExtendedData();
            foreach (var data in xml.Elements(Kml.Ns + "Data"))
                extended.AddData(Dom.Data.Read(data));
            return extended;
        }
    }

    public abstract class Feature : KmlObject
    {
        public string? Name { get; set; }

        public string? Address { get; set; }

        public Description? Description { get; set; }

        public Uri? StyleUrl { get; set; }

        public TimePrimitive? Time { get; set; }

        public ExtendedData? ExtendedData { get; set; }

        /// <summary>The feature's element with its elements in schema order (styles go before the extended data).</summary>
        protected XElement StartFeature(string name, IEnumerable<StyleSelector>? styles = null)
        {
            var xml = Start(name);
            if (Name is not null)
                xml.Add(new XElement(Kml.Ns + "name", Name));
            if (Address is not null)
                xml.Add(new XElement(Kml.Ns + "address", Address));
            if (Description is not null)
                xml.Add(Description.ToXml());
            if (Time is not null)
                xml.Add(Time.ToXml());
            if (StyleUrl is not null)
                xml.Add(new XElement(Kml.Ns + "styleUrl", StyleUrl.OriginalString));
            if (styles is not null)
                xml.Add(styles.Select(style => style.ToXml()));
            if (ExtendedData is not null)
                xml.Add(ExtendedData.ToXml());
            return xml;
        }

        internal override IEnumerable<Element> Flatten() => ExtendedData is null ? base.Flatten() : base.Flatten().Concat(ExtendedData.Flatten());

        protected static T ReadFeature<T>(T feature, XElement xml) where T : Feature
        {
            ReadId(feature, xml);
            feature.Name = xml.Element(Kml.Ns + "name")?.Value;
            feature.Address = xml.Element(Kml.Ns + "address")?.Value;
            if (xml.Element(Kml.Ns + "description") is { } description)
                feature.Description = new Description { Text = description.Value };
            if (xml.Element(Kml.Ns + "styleUrl") is { } styleUrl)
                feature.StyleUrl = new Uri(styleUrl.Value, UriKind.RelativeOrAbsolute);
            if (xml.Element(Kml.Gx + "TimeStamp") is { } stamp && DateTime.TryParse(stamp.Element(Kml.Ns + "when")?.Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var when))
                feature.Time = new GX.Timestamp { When = when };
            if (xml.Element(Kml.Ns + "ExtendedData") is { } extended)
                feature.ExtendedData = Dom.ExtendedData.Read(extended);
            return feature;
        }
    }

    public abstract class Container : Feature
    {
        private readonly List<Feature> _features = new();
        private readonly List<StyleSelector> _styles = new();

        public IEnumerable<Feature> Features => _features;

        public IEnumerable<StyleSelector> Styles => _styles;

        public void AddFeature(Feature feature) => _features.Add(feature);

        public void AddStyle(StyleSelector style) => _styles.Add(style);

        protected abstract string ElementName { get; }

        internal override XElement ToXml()
        {
            var xml = StartFeature(ElementName, _styles);
            xml.Add(_features.Select(f => f.ToXml()));
            return xml;
        }

        internal override IEnumerable<Element> Flatten() =>
            base.Flatten().Concat(_styles.SelectMany(s => s.Flatten())).Concat(_features.SelectMany(f => f.Flatten()));

        internal static Container Read(Container container, XElement xml)
        {
            ReadFeature(container, xml);
            foreach (var child in xml.Elements())
            {
                switch (FromXml(child))
                {
                    case Feature feature:
                        container.AddFeature(feature);
                        break;
                    case StyleSelector style:
                        container.AddStyle(style);
                        break;
                }
            }

            return container;
        }
    }

    public sealed class Document : Container
    {
        protected override string ElementName => "Document";
    }

    public sealed class Folder : Container
    {
        protected override string ElementName => "Folder";
    }

    public sealed class Placemark : Feature
    {
        public Geometry? Geometry { get; set; }

        internal override XElement ToXml()
        {
            var xml = StartFeature("Placemark");
            if (Geometry is not null)
                xml.Add(Geometry.ToXml());
            return xml;
        }

        internal override IEnumerable<Element> Flatten() => Geometry is null ? base.Flatten() : base.Flatten().Concat(Geometry.Flatten());

        internal static Placemark Read(XElement xml)
        {
            var placemark = ReadFeature(new Placemark(), xml);
            placemark.Geometry = xml.Elements().Select(FromXml).OfType<Geometry>().FirstOrDefault();
            return placemark;
        }
    }

    public abstract class Geometry : KmlObject
    {
    }

    public sealed class Point : Geometry
    {
        public Vector? Coordinate { get; set; }

        internal override XElement ToXml()
        {
            var xml = Start("Point");
            if (Coordinate is not null)
                xml.Add(new XElement(Kml.Ns + "coordinates", Coordinate.ToKml()));
            return xml;
        }

        internal static Point Read(XElement xml) =>
            ReadId(new Point { Coordinate = xml.Element(Kml.Ns + "coordinates") is { } c ? Vector.FromKml(c.Value.Trim()) : null }, xml);
    }

    public sealed class CoordinateCollection : Element, ICollection<Vector>
    {
        private readonly List<Vector> _points = new();

        public int Count => _points.Count;

        public bool IsReadOnly => false;

        public void Add(Vector item) => _points.Add(item);

        public void Clear() => _points.Clear();

        public bool Contains(Vector item) => _points.Contains(item);

        public void CopyTo(Vector[] array, int arrayIndex) => _points.CopyTo(array, arrayIndex);

        public bool Remove(Vector item) => _points.Remove(item);

        public IEnumerator<Vector> GetEnumerator() => _points.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal override XElement ToXml() => new(Kml.Ns + "coordinates", string.Join(" ", _points.Select(p => p.ToKml())));

        internal static CoordinateCollection Read(XElement xml)
        {
            var collection = new CoordinateCollection();
            foreach (var part in xml.Value.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Vector.FromKml(part) is { } vector)
                    collection.Add(vector);
            }

            return collection;
        }
    }

    public sealed class LinearRing : Geometry
    {
        public CoordinateCollection? Coordinates { get; set; }

        internal override XElement ToXml()
        {
            var xml = Start("LinearRing");
            if (Coordinates is not null)
                xml.Add(Coordinates.ToXml());
            return xml;
        }

        internal static LinearRing Read(XElement xml) =>
            ReadId(new LinearRing { Coordinates = xml.Element(Kml.Ns + "coordinates") is { } c ? CoordinateCollection.Read(c) : null }, xml);
    }

    public sealed class OuterBoundary : Element
    {
        public LinearRing? LinearRing { get; set; }

        internal override XElement ToXml() => new(Kml.Ns + "outerBoundaryIs", LinearRing?.ToXml());
    }

    public sealed class Polygon : Geometry
    {
        public OuterBoundary? OuterBoundary { get; set; }

        internal override XElement ToXml()
        {
            var xml = Start("Polygon");
            if (OuterBoundary is not null)
                xml.Add(OuterBoundary.ToXml());
            return xml;
        }

        internal static Polygon Read(XElement xml)
        {
            var polygon = ReadId(new Polygon(), xml);
            if (xml.Element(Kml.Ns + "outerBoundaryIs")?.Element(Kml.Ns + "LinearRing") is { } ring)
                polygon.OuterBoundary = new OuterBoundary { LinearRing = LinearRing.Read(ring) };
            return polygon;
        }
    }

    public abstract class StyleSelector : KmlObject
    {
    }

    public sealed class Style : StyleSelector
    {
        public IconStyle? Icon { get; set; }

        public LabelStyle? Label { get; set; }

        public LineStyle? Line { get; set; }

        public PolygonStyle? Polygon { get; set; }

        internal override XElement ToXml()
        {
            var xml = Start("Style");
            xml.Add(Icon?.ToXml(), Label?.ToXml(), Line?.ToXml(), Polygon?.ToXml());
            return xml;
        }

        internal static Style Read(XElement xml)
        {
            var style = ReadId(new Style(), xml);
            if (xml.Element(Kml.Ns + "IconStyle") is { } icon)
            {
                style.Icon = new IconStyle { Scale = Kml.ReadNumber(icon, "scale") };
                if (icon.Element(Kml.Ns + "Icon")?.Element(Kml.Ns + "href") is { } href)
                    style.Icon.Icon = new IconStyle.IconLink(new Uri(href.Value, UriKind.RelativeOrAbsolute));
            }

            if (xml.Element(Kml.Ns + "LabelStyle") is { } label)
                style.Label = new LabelStyle { Scale = Kml.ReadNumber(label, "scale") };
            if (xml.Element(Kml.Ns + "LineStyle") is { } line)
                style.Line = new LineStyle { Color = ColorStyle.ReadColor(line), Width = Kml.ReadNumber(line, "width") };
            if (xml.Element(Kml.Ns + "PolyStyle") is { } poly)
                style.Polygon = new PolygonStyle { Color = ColorStyle.ReadColor(poly) };
            return style;
        }
    }

    public abstract class ColorStyle : KmlObject
    {
        public Color32? Color { get; set; }

        protected XElement StartColor(string name)
        {
            var xml = Start(name);
            if (Color is { } color)
                xml.Add(new XElement(Kml.Ns + "color", color.ToString()));
            return xml;
        }

        internal static Color32? ReadColor(XElement xml) => xml.Element(Kml.Ns + "color") is { } c ? Color32.Parse(c.Value) : null;
    }

    public sealed class IconStyle : ColorStyle
    {
        public IconLink? Icon { get; set; }

        public double? Scale { get; set; }

        internal override XElement ToXml()
        {
            var xml = StartColor("IconStyle");
            if (Scale is { } scale)
                xml.Add(new XElement(Kml.Ns + "scale", Kml.Number(scale)));
            if (Icon is not null)
                xml.Add(new XElement(Kml.Ns + "Icon", new XElement(Kml.Ns + "href", Icon.Href.OriginalString)));
            return xml;
        }

        public sealed class IconLink
        {
            public IconLink(Uri href) => Href = href;

            public Uri Href { get; }
        }
    }

    public sealed class LabelStyle : ColorStyle
    {
        public double? Scale { get; set; }

        internal override XElement ToXml()
        {
            var xml = StartColor("LabelStyle");
            if (Scale is { } scale)
                xml.Add(new XElement(Kml.Ns + "scale", Kml.Number(scale)));
            return xml;
        }
    }

    public sealed class LineStyle : ColorStyle
    {
        public double? Width { get; set; }

        internal override XElement ToXml()
        {
            var xml = StartColor("LineStyle");
            if (Width is { } width)
                xml.Add(new XElement(Kml.Ns + "width", Kml.Number(width)));
            return xml;
        }
    }

    public sealed class PolygonStyle : ColorStyle
    {
        internal override XElement ToXml() => StartColor("PolyStyle");
    }
}

namespace SharpKml.Dom.GX
{
    /// <summary>A moment in time (gx:TimeStamp).</summary>
    public sealed class Timestamp : TimePrimitive
    {
        public DateTime? When { get; set; }

        internal override XElement ToXml()
        {
            var xml = Start("TimeStamp", Kml.Gx);
            if (When is { } when)
                xml.Add(new XElement(Kml.Ns + "when", when.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            return xml;
        }
    }
}

namespace SharpKml.Engine
{
    using SharpKml.Dom;

    /// <summary>A KML document: its root element, saved to and loaded from a stream.</summary>
    public sealed class KmlFile
    {
        private KmlFile(Element root) => Root = root;

        public Element Root { get; }

        /// <summary>Wraps <paramref name="root"/> in a KML file (<paramref name="duplicates"/>: allow duplicate ids).</summary>
        public static KmlFile Create(Element root, bool duplicates) => new(root);

        public void Save(Stream stream)
        {
            var kml = new XElement(Kml.Ns + "kml", new XAttribute(XNamespace.Xmlns + "gx", Kml.Gx.NamespaceName), Root.ToXml());
            new XDocument(new XDeclaration("1.0", "utf-8", null), kml).Save(stream);
        }

        /// <summary>
        /// After loading, Root is the first recognised element under the kml element, usually the
        /// Document. SharpKml instead gives the kml element itself as Root, with the document below
        /// it.
        /// </summary>
        public static KmlFile Load(Stream stream)
        {
            var document = XDocument.Load(stream);
            var root = document.Root?.Elements().Select(Element.FromXml).FirstOrDefault(e => e is not null)
                       ?? throw new InvalidDataException("The KML holds no feature.");
            return new KmlFile(root);
        }

        /// <summary>The object with the given id, or null.</summary>
        public KmlObject? FindObject(string id) => Root.Flatten().OfType<KmlObject>().FirstOrDefault(o => o.Id == id);
    }
}
