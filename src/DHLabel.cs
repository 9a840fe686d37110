using CocosSharp;

namespace BriroVia
{
	/// <summary>
	/// A line of text, shown by the engine's label at its centre.
	/// </summary>
	public class DHLabel : DHView
	{
		readonly CCLabel label = new CCLabel("", "Arial", 12, CCLabelFormat.SystemFont);

		public DHLabel(CGRect frame) : base(frame)
		{
			AddChild(label);
		}

		public string Text { get; private set; }

		public CCTextAlignment TextAlignment { get; set; }

		public UIFont Font { get; set; }

		public CCColor4B TextColor { get; set; }

		public bool AdjustsFontSizeToFitWidth { get; set; }

		public void SetText(string text)
		{
			Text = text;
			label.Text = text;
		}
	}
}
