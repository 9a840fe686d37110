using System.Text;
using Claunia.PropertyList;

namespace BriroVia
{
	/// <summary>
	/// A value of the game's own that sits in property list values. It is written out through its
	/// Plist, where it has one, not by the list's writers; two are equal when they are the same.
	/// </summary>
	public abstract class DHValue : NSObject
	{
		internal override void ToXml(StringBuilder xml, int level)
		{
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
			return ReferenceEquals(this, obj);
		}
	}
}
