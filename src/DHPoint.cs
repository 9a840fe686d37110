using Claunia.PropertyList;
using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A CCPoint that can sit in a property list value; Plist and InitWithPlist save and load it.
	/// </summary>
	public class DHPoint : DHValue
	{
		CCPoint point;

		public DHPoint()
		{
		}

		public DHPoint(CCPoint point)
		{
			this.point = point;
		}

		public CCPoint CGPointValue()
		{
			return point;
		}

		public NSDictionary Plist()
		{
			var d = new NSDictionary();
			d["x"] = Wrap(point.X);
			d["y"] = Wrap(point.Y);
			return d;
		}

		public void InitWithPlist(NSDictionary p)
		{
			point = new CCPoint((float)((NSNumber)p["x"]).ToDouble(), (float)((NSNumber)p["y"]).ToDouble());
		}

		public override bool Equals(NSObject obj)
		{
			return obj is DHPoint p && p.point == point;
		}
	}
}
