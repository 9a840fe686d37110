// Replacement for the plist-cil package (Claunia.PropertyList): arrays and dictionaries. A
// dictionary gives NSNull for a key it lacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace Claunia.PropertyList
{
	public class NSArray : NSObject, IEnumerable<NSObject>
	{
		readonly List<NSObject> array;

		public NSArray()
		{
			array = new List<NSObject>();
		}

		public NSArray(int capacity)
		{
			array = new List<NSObject>(capacity);
		}

		public NSArray(params NSObject[] objects)
		{
			array = new List<NSObject>(objects);
		}

		public NSObject this[int index]
		{
			get => array[index];
			set => array[index] = value;
		}

		public int Count => array.Count;

		public void Add(NSObject item)
		{
			array.Add(item);
		}

		public void Add(object item)
		{
			array.Add(Wrap(item));
		}

		public void Insert(int index, NSObject item)
		{
			array.Insert(index, item);
		}

		public bool Remove(NSObject item)
		{
			return array.Remove(item);
		}

		public void RemoveAt(int index)
		{
			array.RemoveAt(index);
		}

		public void Clear()
		{
			array.Clear();
		}

		public bool Contains(object item)
		{
			return array.Contains(Wrap(item));
		}

		public IEnumerator<NSObject> GetEnumerator()
		{
			return array.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return array.GetEnumerator();
		}

		public override object ToObject()
		{
			return array.Select(o => o.ToObject()).ToArray();
		}

		internal override void ToXml(StringBuilder xml, int level)
		{
			Indent(xml, level);
			xml.Append("<array>\n");
			foreach (var o in array)
			{
				int start = xml.Length;
				o.ToXml(xml, level + 1);
				if (xml.Length > start)
					xml.Append('\n');
			}
			Indent(xml, level);
			xml.Append("</array>");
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
			return obj is NSArray a && a.array.SequenceEqual(array);
		}

		public override int GetHashCode()
		{
			return array.Count;
		}
	}

	public class NSDictionary : NSObject, IEnumerable<KeyValuePair<string, NSObject>>
	{
		readonly Dictionary<string, NSObject> dict;

		public NSDictionary()
		{
			dict = new Dictionary<string, NSObject>();
		}

		public NSDictionary(int capacity)
		{
			dict = new Dictionary<string, NSObject>(capacity);
		}

		/// <summary>
		/// A missing key reads as NSNull; setting null removes the key.
		/// </summary>
		public NSObject this[string key]
		{
			get => ObjectForKey(key);
			set
			{
				if (value == null)
					dict.Remove(key);
				else
					dict[key] = value;
			}
		}

		public NSObject ObjectForKey(string key)
		{
			return key != null && dict.TryGetValue(key, out var value) ? value : NSNull.Null;
		}

		public ICollection<string> Keys => dict.Keys;

		public int Count => dict.Count;

		/// <summary>
		/// Sets the key, replacing any value it had; the value is wrapped.
		/// </summary>
		public void Add(string key, object value)
		{
			dict[key] = Wrap(value);
		}

		public void Add(string key, NSObject value)
		{
			dict[key] = value;
		}

		public bool ContainsKey(string key)
		{
			return dict.ContainsKey(key);
		}

		public bool Remove(string key)
		{
			return dict.Remove(key);
		}

		public void Clear()
		{
			dict.Clear();
		}

		public IEnumerator<KeyValuePair<string, NSObject>> GetEnumerator()
		{
			return dict.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return dict.GetEnumerator();
		}

		public override object ToObject()
		{
			return dict.ToDictionary(e => e.Key, e => e.Value.ToObject());
		}

		/// <summary>
		/// Keys whose value has no property list form are left out.
		/// </summary>
		internal override void ToXml(StringBuilder xml, int level)
		{
			Indent(xml, level);
			xml.Append("<dict>\n");
			foreach (var e in dict)
			{
				var value = new StringBuilder();
				e.Value.ToXml(value, level + 1);
				if (value.Length == 0)
					continue;
				Indent(xml, level + 1);
				xml.Append("<key>").Append(SecurityElement.Escape(e.Key)).Append("</key>\n");
				xml.Append(value).Append('\n');
			}
			Indent(xml, level);
			xml.Append("</dict>");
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
			return obj is NSDictionary d && d.Count == Count && dict.All(e => d.dict.TryGetValue(e.Key, out var v) && Equals(v, e.Value));
		}

		public override int GetHashCode()
		{
			return dict.Count;
		}
	}
}
