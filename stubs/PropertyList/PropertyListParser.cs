// Replacement for the plist-cil package (Claunia.PropertyList): reads XML property lists.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Claunia.PropertyList
{
	public static class PropertyListParser
	{
		public static NSObject Parse(byte[] bytes)
		{
			return Parse(new MemoryStream(bytes));
		}

		public static NSObject Parse(Stream stream)
		{
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
			var doc = new XmlDocument();
			using (var reader = XmlReader.Create(stream, settings))
				doc.Load(reader);
			var plist = doc.DocumentElement;
			if (plist == null || plist.Name != "plist")
				throw new FormatException("not an XML property list");
			var root = plist.ChildNodes.OfType<XmlElement>().FirstOrDefault();
			return root == null ? null : ParseElement(root);
		}

		static NSObject ParseElement(XmlElement e)
		{
			switch (e.Name)
			{
				case "dict":
					var dict = new NSDictionary();
					var children = e.ChildNodes.OfType<XmlElement>().ToList();
					for (int i = 0; i + 1 < children.Count; i += 2)
					{
						if (children[i].Name != "key")
							throw new FormatException("dictionary entry without key: " + children[i].Name);
						dict[children[i].InnerText] = ParseElement(children[i + 1]);
					}
					return dict;
				case "array":
					var array = new NSArray();
					foreach (var child in e.ChildNodes.OfType<XmlElement>())
						array.Add(ParseElement(child));
					return array;
				case "true":
					return new NSNumber(true);
				case "false":
					return new NSNumber(false);
				case "integer":
					return new NSNumber(long.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture));
				case "real":
					return new NSNumber(double.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture));
				case "string":
					return new NSString(e.InnerText);
				case "date":
					return new NSDate(DateTime.Parse(e.InnerText.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime());
				case "data":
					return new NSData(Convert.FromBase64String(string.Concat(e.InnerText.Where(c => !char.IsWhiteSpace(c)))));
				default:
					throw new FormatException("unknown property list element: " + e.Name);
			}
		}
	}
}
