// Replacement for the plist-cil package (Claunia.PropertyList): numbers, strings, dates and data.
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace Claunia.PropertyList
{
	public class NSNumber : NSObject
	{
		readonly long longValue;
		readonly double doubleValue;

		public bool isBoolean { get; }
		public bool isReal { get; }

		public NSNumber(long value)
		{
			longValue = value;
			doubleValue = value;
		}

		public NSNumber(int value) : this((long)value)
		{
		}

		public NSNumber(double value)
		{
			doubleValue = value;
			longValue = (long)value;
			isReal = true;
		}

		public NSNumber(bool value)
		{
			longValue = value ? 1 : 0;
			doubleValue = longValue;
			isBoolean = true;
		}

		public bool ToBool()
		{
			return doubleValue != 0;
		}

		public double ToDouble()
		{
			return doubleValue;
		}

		public override object ToObject()
		{
			if (isBoolean)
				return ToBool();
			if (isReal)
				return doubleValue;
			return longValue;
		}

		public override string ToString()
		{
			if (isBoolean)
				return ToBool() ? "YES" : "NO";
			return isReal ? doubleValue.ToString(CultureInfo.InvariantCulture) : longValue.ToString(CultureInfo.InvariantCulture);
		}

		internal override void ToXml(StringBuilder xml, int level)
		{
			Indent(xml, level);
			if (isBoolean)
				xml.Append(ToBool() ? "<true/>" : "<false/>");
			else if (isReal)
				xml.Append("<real>").Append(doubleValue.ToString("R", CultureInfo.InvariantCulture)).Append("</real>");
			else
				xml.Append("<integer>").Append(longValue.ToString(CultureInfo.InvariantCulture)).Append("</integer>");
		}

		internal override void ToBinary(BinaryPropertyListWriter outPlist)
		{
		}

		internal override void ToASCII(StringBuilder ascii, int level)
		{
		}

		internal override void ToASCIIGnuStep(StringBuilder ascii, int level)
		{
		}

		public override bool Equals(NSObject obj)
		{
			return obj is NSNumber n && n.doubleValue == doubleValue;
		}

		public override int GetHashCode()
		{
			return doubleValue.GetHashCode();
		}
	}

	public class NSString : NSObject
	{
		public string Content { get; set; }

		public NSString(string content)
		{
			Content = content;
		}

		public static explicit operator NSString(string value)
		{
			return new NSString(value);
		}

		public static explicit operator string(NSString value)
		{
			return value?.Content;
		}

		public override object ToObject()
		{
			return Content;
		}

		public override string ToString()
		{
			return Content;
		}

		internal override void ToXml(StringBuilder xml, int level)
		{
			Indent(xml, level);
			xml.Append("<string>").Append(SecurityElement.Escape(Content)).Append("</string>");
		}

		internal override void ToBinary(BinaryPropertyListWriter outPlist)
		{
		}

		internal override void ToASCII(StringBuilder ascii, int level)
		{
		}

		internal override void ToASCIIGnuStep(StringBuilder ascii, int level)
		{
		}

		public override bool Equals(NSObject obj)
		{
			return obj is NSString s && s.Content == Content;
		}

		public override int GetHashCode()
		{
			return Content?.GetHashCode() ?? 0;
		}
	}

	public class NSDate : NSObject
	{
		public DateTime Date { get; }

		public NSDate(DateTime date)
		{
			Date = date;
		}

		public override object ToObject()
		{
			return Date;
		}

		public override string ToString()
		{
			return Date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		}

		internal override void ToXml(StringBuilder xml, int level)
		{
			Indent(xml, level);
			xml.Append("<date>").Append(ToString()).Append("</date>");
		}

		internal override void ToBinary(BinaryPropertyListWriter outPlist)
		{
		}

		internal override void ToASCII(StringBuilder ascii, int level)
		{
		}

		internal override void ToASCIIGnuStep(StringBuilder ascii, int level)
		{
		}

		public override bool Equals(NSObject obj)
		{
			return obj is NSDate d && d.Date == Date;
		}

		public override int GetHashCode()
		{
			return Date.GetHashCode();
		}
	}

	public class NSData : NSObject
	{
		public byte[] Bytes { get; }

		public NSData(byte[] bytes)
		{
			Bytes = bytes;
		}

		public override object ToObject()
		{
			return Bytes;
		}

		internal override void ToXml(StringBuilder xml, int level)
		{
			Indent(xml, level);
			xml.Append("<data>").Append(Convert.ToBase64String(Bytes)).Append("</data>");
		}

		internal override void ToBinary(BinaryPropertyListWriter outPlist)
		{
		}

		internal override void ToASCII(StringBuilder ascii, int level)
		{
		}

		internal override void ToASCIIGnuStep(StringBuilder ascii, int level)
		{
		}

		public override bool Equals(NSObject obj)
		{
			return obj is NSData d && d.Bytes.SequenceEqual(Bytes);
		}

		public override int GetHashCode()
		{
			return Bytes.Length;
		}
	}
}
