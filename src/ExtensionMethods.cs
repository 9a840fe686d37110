using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Claunia.PropertyList;

namespace ExtensionMethods
{
	/// <summary>
	/// The Foundation calls the game was written against, on strings and property list values. A
	/// null receiver answers as nil does: false, 0 or null.
	/// </summary>
	public static class MyExtensions
	{
		public static bool IsEqualToString(this string s, string other)
		{
			return s != null && s == other;
		}

		/// <summary>
		/// Strings can't change, so the copy is the string itself.
		/// </summary>
		public static string Copy(this string s)
		{
			return s;
		}

		public static string StringValue(this NSObject o)
		{
			return o?.ToString();
		}

		/// <summary>
		/// A string is true when it starts with Y, y, T, t or a digit 1 to 9.
		/// </summary>
		public static bool BoolValue(this NSObject o)
		{
			switch (o)
			{
				case NSNumber n:
					return n.ToBool();
				case NSString s:
					var t = s.Content.TrimStart();
					return t.Length > 0 && "YyTt123456789".IndexOf(t[0]) >= 0;
				default:
					return false;
			}
		}

		public static double DoubleValue(this NSObject o)
		{
			switch (o)
			{
				case NSNumber n:
					return n.ToDouble();
				case NSString s:
					double.TryParse(s.Content, NumberStyles.Float, CultureInfo.InvariantCulture, out var d);
					return d;
				default:
					return 0;
			}
		}

		public static float FloatValue(this NSObject o)
		{
			return (float)o.DoubleValue();
		}

		public static int IntValue(this NSObject o)
		{
			return (int)o.DoubleValue();
		}

		extension(NSObject o)
		{
			/// <summary>
			/// The objects it holds: an array's or dictionary's count, 0 for NSNull, else 1.
			/// </summary>
			public int Count => o switch
			{
				NSArray a => a.Count,
				NSDictionary d => d.Count,
				NSNull or null => 0,
				_ => 1
			};
		}

		extension(NSDictionary d)
		{
			public List<string> KeysCopy => d.Keys.ToList();
		}

		/// <summary>
		/// Sets the key; a null value removes it.
		/// </summary>
		public static void SetObjectForKey(this NSDictionary d, object value, string key)
		{
			if (value == null)
				d.Remove(key);
			else
				d[key] = NSObject.Wrap(value);
		}

		public static void SetValueForKey(this NSDictionary d, object value, string key)
		{
			d.SetObjectForKey(value, key);
		}

		/// <summary>
		/// Copies the dictionaries and arrays inside as well; other values are shared.
		/// </summary>
		public static NSDictionary MutableDeepCopy(this NSDictionary d)
		{
			var copy = new NSDictionary();
			foreach (var e in d)
				copy[e.Key] = DeepCopy(e.Value);
			return copy;
		}

		static NSObject DeepCopy(NSObject o)
		{
			switch (o)
			{
				case NSDictionary d:
					return d.MutableDeepCopy();
				case NSArray a:
					var copy = new NSArray(a.Count);
					foreach (var item in a)
						copy.Add(DeepCopy(item));
					return copy;
				default:
					return o;
			}
		}

		public static NSDictionary Copy(this NSDictionary d)
		{
			var copy = new NSDictionary();
			copy.AddEntriesFromDictionary(d);
			return copy;
		}

		public static void AddEntriesFromDictionary(this NSDictionary d, NSDictionary other)
		{
			if (d == null || other == null)
				return;
			foreach (var e in other)
				d[e.Key] = e.Value;
		}

		public static void RemoveAllObjects(this NSDictionary d)
		{
			d.Clear();
		}

		public static NSArray Copy(this NSArray a)
		{
			return a == null ? null : new NSArray(a.ToArray());
		}

		public static void AddAll(this NSArray a, NSArray other)
		{
			foreach (var o in other)
				a.Add(o);
		}
	}
}
