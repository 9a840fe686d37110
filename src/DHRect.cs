using Claunia.PropertyList;

namespace BriroVia
{
	/// <summary>
	/// A CGRect that can sit in a property list value.
	/// </summary>
	public class DHRect : DHValue
	{
		CGRect rect;

		public DHRect(CGRect rect)
		{
			this.rect = rect;
		}

		public CGRect CGRectValue()
		{
			return rect;
		}
	}
}
