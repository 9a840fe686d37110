using System.Text;
using Claunia.PropertyList;

namespace BriroVia
{
	/// <summary>
	/// A CGRect that can sit in a property list value.
	/// </summary>
	public class DHRect : NSObject
	{
		CGRect rect;

		public DHRect()
		{
		}

		public DHRect(CGRect rect)
		{
			this.rect = rect;
		}

		public CGRect CGRectValue()
		{
			return rect;
		}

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
