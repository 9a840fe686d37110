using Claunia.PropertyList;
using ExtensionMethods;

namespace BriroVia
{
	/// <summary>
	/// What an object does with another that meets it, as its "interactions" entry says:
	/// the Interactions method named by "action", for the objects of "for_type" or named
	/// "for_object", and when.
	/// </summary>
	public class DHInteraction
	{
		public DHInteraction(NSDictionary dict)
		{
			Action = dict["action"].StringValue();
			For_type = dict["for_type"].StringValue();
			For_object = dict["for_object"].StringValue();
			Subject = dict["subject"].BoolValue();
			Check_state = dict["check_state"].StringValue();
			Check_position_state = dict["check_position_state"].StringValue();
			Collision = dict["collision"].BoolValue();
			Always = dict["always"].BoolValue();
			Continuous = dict["continuous"].BoolValue();
			Moving = dict["moving"].BoolValue();
			Placing = dict["placing"].BoolValue();
		}

		/// <summary>
		/// An interaction made in code, with only an action.
		/// </summary>
		public static DHInteraction DummyInteraction(string action)
		{
			var dict = new NSDictionary();
			dict["action"] = new NSString(action);
			return new DHInteraction(dict);
		}

		public string Action { get; }
		public string For_type { get; }
		public string For_object { get; }
		public bool Subject { get; }
		public string Check_state { get; }
		public string Check_position_state { get; }
		public bool Collision { get; }
		public bool Always { get; }
		public bool Continuous { get; }
		public bool Moving { get; }
		public bool Placing { get; }
	}
}
