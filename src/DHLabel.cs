using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A line of text.
	/// </summary>
	public class DHLabel : DHView
	{
		public DHLabel(CGRect frame) : base(frame)
		{
		}

		public string Text { get; private set; }

		public CCTextAlignment TextAlignment { get; set; }

		public UIFont Font { get; set; }

		public CCColor4B TextColor { get; set; }

		public bool AdjustsFontSizeToFitWidth { get; set; }

		public void SetText(string text)
		{
			Text = text;
		}
	}
}
