namespace BriroVia
{
	/// <summary>
	/// A movement: how far along x and y.
	/// </summary>
	public struct DHVector
	{
		public double dx;
		public double dy;
	}
}
