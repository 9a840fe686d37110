namespace BriroVia
{
	/// <summary>
	/// Shares the house with nearby players. The objects report their changes here; nothing
	/// starts a session in this app, so it stays unconnected and the reports go nowhere.
	/// </summary>
	public class MPCHandler
	{
		static readonly MPCHandler singleton = new MPCHandler();

		public static MPCHandler Singleton()
		{
			return singleton;
		}

		public bool Connected => false;

		/// <summary>
		/// A client follows the room of the player that hosts a session; there is none.
		/// </summary>
		public bool IsRoomClient()
		{
			return false;
		}

		public static void ObjectAdded(DHObject thing)
		{
		}

		public static void ObjectChanged(DHObject thing)
		{
		}

		public static void ObjectDeleted(string uuid)
		{
		}

		public static void ViewChanged(DHView view)
		{
		}

		public static void ViewDeleted(DHView view)
		{
		}
	}
}
