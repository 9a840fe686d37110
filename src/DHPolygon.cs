/*
 * Draws a filled polygon inside a DHView using a CCDrawNode that is created the first time a
 * redraw has points. Setting the points flips Y, and a change of color or an UpdateColor call
 * redraws with the fill alpha scaled by the displayed opacity.
 */
using System;

using CocosSharp;

namespace BriroVia
{
	public class DHPolygon : DHView
	{

		protected CCPoint[] points;
		protected int numPoints;
		protected CCColor4F color;
    CCDrawNode drawNode;

		public DHPolygon (CGRect frame) :base(frame)
		{
		}

		public override void UpdateColor ()
		{
			Redraw();
		}

		public void SetPoints(CCPoint[] p)
		{
			points = new CCPoint[p.Length]; 
			for (int i = 0; i < p.Length; i++) {
				// Y is negated, so (10, 20) is stored as (10, -20).
				points[i]= new CCPoint(p[i].X, -p[i].Y);
			}
			this.numPoints=p.Length;
			Redraw();
		}

		public void SetColor(CCColor4F c)
		{
			// An equal color returns early and skips the redraw.
			if (this.color.Equals (c)) {
				return;
			}
			this.color = c;
			Redraw ();
		}
    private void Redraw()
    {
      if(points==null)
      {
        return;
      }
      var fillColor = color;
      // The fill alpha follows the node's opacity, so A 1.0 at DisplayedOpacity 128 becomes about
      // 0.5.
      fillColor.A *= this.DisplayedOpacity / 255.0f;
      if(drawNode == null)
      {
        drawNode = new CCDrawNode();
        AddChild(drawNode);
      }
      drawNode.Clear();
      drawNode.DrawPolygon(points, this.numPoints, fillColor, 0.0f, fillColor, true);
    }

	}
}
