/*
 * Builds a game object from a property-list dictionary and keeps that data live in `values`. A
 * deep copy in `startValues` is what Reset and Copy go back to. CompleteInit derives the flags,
 * size, centre, depth Z, type set and named part rectangles from `values`, and the Position_state
 * setter later rebuilds the part rectangles. Objects form trees through `holding`/`held_by` and
 * `Wearing`; HoldOn, DropFrom, Wear and Takeoff move things between a room's object list and these
 * trees. The StringValue, BoolValue and NumberValue setters skip unchanged values, otherwise
 * calling MPCHandler.ObjectChanged and adding the key to DirtyValues until ClearState empties it.
 * Placement runs PlaceAtMinz then MoveToSurface, and StoreMovingPosition keeps the short trail
 * that MovingSpeed and MovingVector average.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Claunia.PropertyList;
using CocosSharp;
using ExtensionMethods;
using static ExtensionMethods.MyExtensions;
using System.Linq;
using System.Text;

namespace BriroVia
{
	public class DHObject : NSObject
	{
		/// <summary>
		/// Room whose object list this object belongs to; HoldOn moves a held thing into the
		/// holder's room and then takes it off that room's list.
		/// </summary>
		protected DHRoom room;

		/// <summary>
		/// Grid position of the room the object started in; GetOriginalRoom resolves these for
		/// Reset and Copy, and the Room setter fills them only while both are still 0.
		/// </summary>
		protected int originalRoomX;
		protected int originalRoomY;

		/// <summary>
		/// Copied from the same-named keys of `values` in CompleteInit; of these flags, only
		/// `surface` is kept in step later, by BoolValue("surface", ...).
		/// </summary>
		protected bool movable;
		protected bool surface;
		protected bool stackable;
		protected bool holdable;
		public bool door;
		public bool open;

		/// <summary>
		/// Live key/value data that every String/Number/Bool accessor reads and writes;
		/// UpdateWithDictionary merges incoming entries into it.
		/// </summary>
		protected NSDictionary values;
		/// <summary>
		/// Deep copy taken after the "android" entries are merged in; Reset restores `values` from
		/// it and Copy builds the duplicate from it.
		/// </summary>
		protected NSDictionary startValues;

		protected string name;
		/// <summary>
		/// Type names mapped to true, filled from "type" and the "types" array; IsType looks names
		/// up here.
		/// </summary>
		protected NSDictionary types;

		protected string soundFile;

		protected List<DHInteraction> interactions;

		/// <summary>
		/// Taken from the "uuid" key, or "1" when that is absent; Destroy passes it to
		/// MPCHandler.ObjectDeleted.
		/// </summary>
		public string uuid { get; private set; }

		public string animation_name;

		protected string imageFile;
		/// <summary>
		/// Vector components; HoldOn and StopMoving (in its plain case) zero them.
		/// </summary>
		protected float vector_x;
		protected float vector_y;
		protected float vector_squared;
		/// <summary>
		/// When this is null, StopMoving also clears the vector and the position trail.
		/// </summary>
		public string Animator_method => StringValue("animator");

		public NSDictionary LastStateDictionary { get; private set; }

		/// <summary>
		/// Keys changed through the value setters since the last ClearState; List.Add does not
		/// check, so a key changed twice appears twice.
		/// </summary>
		public List<string> DirtyValues { get; private set; }

		/// <summary>
		/// Raw depth of this object; the Z getter ignores it while the object is held.
		/// </summary>
		protected float z;
		protected float theta;

		public bool newObject { get; set; }

		/// <summary>
		/// When set by MPCsetTime, ObjectTime returns this instead of the local clock, so trail
		/// records carry that time.
		/// </summary>
		protected DateTime? MPCtime;

		/// <summary>
		/// Rectangle of width × height centred on `center`; only the Center setter recomputes it,
		/// so size changes must be followed by setting Center.
		/// </summary>
		protected CGRect rect;
		protected CCPoint center;

		protected float ground_position;

		/// <summary>
		/// Centre captured at the end of CompleteInit; Reset assigns it first before recomputing
		/// from "x" and "y".
		/// </summary>
		protected CCPoint originalCenter;


		/// <summary>
		/// Up to five records of [point, time, speed, unit dx, unit dy], oldest first.
		/// </summary>
		protected List<NSArray> positionTrail;
		/// <summary>
		/// True while positionTrailSpeed holds MovingSpeed's cached result; StoreMovingPosition and
		/// StartMoving clear it.
		/// </summary>
		protected bool positionTrailFlag;
		protected double positionTrailSpeed;
		protected DHVector positionTrailVector;

		public DHImage Image { get; private set; }


		protected float width;
		protected float height;

		public bool Movable => movable;

		public bool Surface => surface;

		public bool Stackable => stackable;

		public bool Moving => moving;

		/// <summary>
		/// Part name mapped to one DHObject when `parts` has a rect for that name, otherwise to an
		/// NSArray of objects.
		/// </summary>
		protected NSDictionary holding;

		/// <summary>
		/// `parts` follows the current position_state, while `defaultparts` keeps rects from the
		/// top-level values for GetRectForFetcher(part, true).
		/// </summary>
		protected IDictionary<string, DHRect> parts;
		protected IDictionary<string, DHRect> defaultparts;

		public DHObject held_by { get; set; }

		public DHObject Held_by { get => held_by; set => held_by = value; }

		protected bool moving;
		protected bool overFetcher;

		protected bool initialisingFlag;

		private static object debugdoodah;

		/// <summary>
		/// Side storage outside the property list, read and written through TempObject;
		/// PurgeStoredViews empties it.
		/// </summary>
		protected Dictionary<string, object> tempvalues;

		/// <summary>
		/// Setting the same value returns at once, so assigning false to a closed object reports no
		/// change.
		/// </summary>
		public bool Open
		{
			get => open;
			set
			{
				if (value == open)
					return;

				StoreState();
				open = value;
				MPCHandler.ObjectChanged(this);
			}
		}

		public CGRect Rect => rect;

		/// <summary>
		/// Depth used for drawing order, which for a held object is that of the top of its holder
		/// chain.
		/// </summary>
		public float Z
		{
			get
			{
				// Walks to the topmost holder: a cup in a hand of a person whose z is 300 reports
				// 300, or that person's "ghost_holding_z" if it is nonzero. The setter still
				// writes this object's own z, which only shows once it is dropped.
				for (var parent = held_by; parent != null; parent = parent.held_by)
				{
					if (parent.held_by == null)
					{
						if (parent.NumberValue("ghost_holding_z") != 0)
							return (float)parent.NumberValue("ghost_holding_z");
						else
							return parent.z;
					}
				}

				return z;
			}
			set => z = value;
		}
		private float hitPriority;

		/// <summary>
		/// A held object outranks its holders: held directly by a person, the loop counts l = 2 and
		/// returns hitPriority + 2; on a tray held by that person it returns hitPriority + 3.
		/// </summary>
		public float HitPriority
		{
			get
			{
				if (held_by == null)
					return hitPriority;

				var l = 1;
				var parent = held_by;
				while (parent != null)
				{
					l += 1;
					parent = parent.held_by;
				}

				return hitPriority + l;
			}
			set => hitPriority = value;
		}

		public bool Hidden { get; set; }

		public DHObject OnSurface { get; set; }

		public float BottomY { get; private set; }

		public string SoundFile => soundFile;

		public string ImageFile => imageFile;

		/// <summary>
		/// Setting the centre rebuilds the rect and BottomY. For a 40 × 20 object at (100, 50) the
		/// rect is (80, 40, 40, 20) and BottomY is 60; in this code larger Y is lower on screen.
		/// </summary>
		public CCPoint Center
		{
			get => center;
			set
			{
				if (value.Equals(center))
					return;

				StoreState();
				center = value;
				rect = CGRect.Make(center.X - width / 2, center.Y - height / 2, width, height);
				BottomY = CGRect.GetMaxY(rect);
				MPCHandler.ObjectChanged(this);
			}
		}

		/// <summary>
		/// The original room is recorded only when both stored coordinates are still 0.
		/// </summary>
		public DHRoom Room
		{
			get => room;
			set
			{
				room = value;
				if (originalRoomX == 0 && originalRoomY == 0)
				{
					originalRoomX = value.RoomNumFromLeft;
					originalRoomY = value.RoomNumFromGround;
				}
			}
		}

		public float Width => width;

		public float Height => height;

		public string Name => name;

		public string Uid { get; private set; }

		public List<DHInteraction> Interactions => interactions;

		public bool Holdable => holdable;

		public NSDictionary Holding => holding;

		private string position_state;

		private string drop_position_state;

		private string state;

		public bool NeedsFetcherUpdate { get; set; }

		public bool Hat { get; private set; }

		public bool Glasses { get; private set; }

		/// <summary>
		/// Has no equality check, so every assignment reports a change; a wheelchair passes the
		/// same value on to whatever sits on its "seat" part.
		/// </summary>
		public bool OverFetcher
		{
			get => overFetcher;
			set
			{
				StoreState();
				overFetcher = value;
				if (IsType("wheelchair"))
				{
					var seat = GetObjectOn("seat");
					if (seat != null)
						seat.OverFetcher = value;
				}
				MPCHandler.ObjectChanged(this);
			}
		}

		public float Vector_x
		{
			get => vector_x;
			set => vector_x = value;
		}

		public float Vector_y
		{
			get => vector_y;
			set => vector_y = value;
		}

		public float Rotation { get; set; }
		/// <summary>
		/// The getter always computes x² + y² from the components, e.g. (3, 4) gives 25.
		/// </summary>
		public float Vector_squared { get => vector_x * vector_x + vector_y * vector_y;
			set => vector_squared = value; }

		public NSDictionary Wearing { get; private set; }

		public string State
		{
			get => state;
			set
			{
				// Unchanged states return before anything is reported; a new state is stored as a
				// copy.
				if (value.IsEqualToString(State))
					return;

				StoreState();
				state = value.Copy();

				MPCHandler.ObjectChanged(this);
			}
		}

		/// <summary>
		/// Changing the position state bumps the sync counter through Updated. It then rebuilds the
		/// hand, hat and necklace rects from values[newState], or from the top-level values when
		/// there is no such dictionary.
		/// </summary>
		public string Position_state
		{
			get => position_state;
			set
			{
				if (!position_state.IsEqualToString(value))
				{
					StoreState();
					position_state = value.Copy();
					Updated();

					// The constructor sets this before CompleteInit creates `parts`, so that early
					// call only stores the state.
					if (parts == null)
						return;

					var props = values.ObjectForKey(position_state) as NSDictionary;
					if (props == null)
						props = values;
					// Only keys present as numbers are replaced; parts missing from the state
					// dictionary keep their previous rects.
					if (props.ObjectForKey("handx") is NSNumber)
					{
						// Each hand is a 2 × 2 rect centred on its point: handx 50, handy 80 gives
						// (49, 79, 2, 2).
						parts["lefthand"] = new DHRect(CGRect.Make(props.ObjectForKey("handx").FloatValue() - 1, props.ObjectForKey("handy").FloatValue() - 1, 2, 2));
					}

					if (props.ObjectForKey("hand2x") is NSNumber)
					{
						parts["righthand"] = new DHRect(CGRect.Make(props.ObjectForKey("hand2x").FloatValue() - 1, props.ObjectForKey("hand2y").FloatValue() - 1, 2, 2));
					}

					if (props.ObjectForKey("hatx") is NSNumber)
					{
						// Head is a 30 × 30 rect centred on the hat point, and glasses and mask
						// sit below it at offsets that depend on PersonType: hatx 100, haty 40
						// gives head (85, 25) and default glasses at (83, 60).
						parts["head"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() - 15, 30, 30));
						parts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 20, 30, 30));
						parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 40, 30, 30));
						if (PersonType.IsEqualToString("boy"))
						{
							parts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 13, props.ObjectForKey("haty").FloatValue() + 28, 30, 30));
							parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 9, props.ObjectForKey("haty").FloatValue() + 52, 30, 30));
						}

						if (PersonType.IsEqualToString("girl"))
							parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
						if (PersonType.IsEqualToString("daddy"))
							parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
					}

					if (props.ObjectForKey("necklacex") is NSNumber)
					{
						// The necklace is 30 wide and 70 tall, centred on necklacex with its top
						// edge at necklacey.
						parts["necklace"] = new DHRect(CGRect.Make(props.ObjectForKey("necklacex").FloatValue() - 15, props.ObjectForKey("necklacey").FloatValue(), 30, 70));
					}
				}
			}
		}

		/// <summary>
		/// Unlike State and Position_state, this setter stores and reports even an unchanged value.
		/// </summary>
		public string Drop_position_state
		{
			get => drop_position_state;
			set
			{
				StoreState();
				drop_position_state = value.Copy();
				MPCHandler.ObjectChanged(this);
			}
		}
		public bool Destroyed { get; set; }

		/// <summary>
		/// Counter bumped by Updated that runs from 0 to 32765 and then wraps to 0.
		/// </summary>
		public int ObjectSyncVal { get; private set; }
		/// <summary>
		/// A person's name with every digit removed, e.g. "boy2" gives "boy"; null for other types.
		/// </summary>
		public string PersonType { get; private set; }

		public DHObject()
		{
		}

		/// <summary>
		/// Works on a deep copy of dict with the "android" entries laid over it, and takes
		/// startValues after that merge so Reset keeps those overrides.
		/// </summary>
		public DHObject(NSDictionary dict, DHRoom parent)
		{
			initialisingFlag = true;
			values = dict.MutableDeepCopy();
			if (dict["android"] is not NSNull)
				values.AddEntriesFromDictionary((NSDictionary)dict["android"]);

			startValues = values.MutableDeepCopy();
			
			newObject = true;
			room = parent;

			var v = parent.GetRoomPosForApp("oiusxnovuxovx123"); 
			originalRoomX = v.FromLeft;
			originalRoomY = v.FromGround;

			// Only the stored X is tested; when it is 0, both coordinates stay as derived from the
			// parent room.
			if (NumberValue("originalRoomX") != 0)
			{
			originalRoomX = (int)NumberValue("originalRoomX");
			originalRoomY = (int)NumberValue("originalRoomY");
			}
			moving = false;
			state = "";
			position_state = "";
			held_by = null;

			if (StringValue("position") != null)
				Position_state = StringValue("position");
			// "loadstate" is applied after "position", so it wins when both are present.
			if (StringValue("loadstate") != null)
				Position_state = StringValue("loadstate");
			if (StringValue("state") != null)
				State = StringValue("state");

			if (StringValue("uuid") != null)
				uuid = StringValue("uuid").Copy();
			CompleteInit();

			// Looks up the worn object by its uid; when that object is already held by something,
			// a copy is worn so the holder keeps the original.
			if (StringValue("wearing") != null)
			{
				var ob = DHHouse.Uids.ObjectForKey(StringValue("wearing")) as DHObject;
				if (ob != null)
				{
					if (ob.held)
						ob = ob.Copy();
					Wear(ob);
				}
			}

			initialisingFlag = false;
		}

		/// <summary>
		/// Shared by the constructor and InitWithPlist: reads `values` into fields, size, centre,
		/// depth, types and part rects. Both callers set position_state beforehand so the part
		/// rects can follow it.
		/// </summary>
		private void CompleteInit()
		{
			// The uuid defaults before the first change report, so ObjectChanged always sees one.
			if (uuid == null)
				uuid = "1";
			MPCHandler.ObjectChanged(this);
			var v = values;

			name = v.ObjectForKey("name").StringValue();
			DirtyValues = new List<string>();
			if (name == null)
				name = "object";
			tempvalues = new Dictionary<string, object>();
			animation_name = v.ObjectForKey("animation")?.ToString();
			movable = v.ObjectForKey("movable").BoolValue();
			surface = v.ObjectForKey("surface").BoolValue();
			stackable = v.ObjectForKey("stackable").BoolValue();
			holdable = v.ObjectForKey("holdable").BoolValue();
			Hat = v.ObjectForKey("hat").BoolValue();
			Glasses = v.ObjectForKey("glasses").BoolValue();
			door = v.ObjectForKey("door").BoolValue();
			Open = false;
			soundFile = v.ObjectForKey("sound")?.ToString();

			// A missing scale reads as 0 and becomes 1, so GetBottomCenterPoint and MoveToSurface
			// do not collapse the height to nothing.
			if (NumberValue("scale") == 0)
				NumberValue("scale", 1);

			interactions = new List<DHInteraction>();

			if (v.ObjectForKey("interactions") is NSArray)
			{
				foreach (NSDictionary interact in (NSArray)v.ObjectForKey("interactions"))
				{
					interactions.Add(new DHInteraction(interact));
				}
			}

			positionTrail = new List<NSArray>();
			ObjectSyncVal = 0;
			Drop_position_state = "";
			if (StringValue("uid") != null)
			{
				Uid = StringValue("uid").Copy();

				// Registering under the uid lets the "wearing" lookup in the constructor find this
				// object.
				DHHouse.Uids.SetObjectForKey(this, StringValue("uid"));
			}

			var image = v.ObjectForKey("image")?.ToString();
			if (image != null)
			{
				width = v.ObjectForKey("w").FloatValue();
				height = v.ObjectForKey("h").FloatValue();

				// With a zero "w", the size is loaded from the current image; UpdateImage turns a
				// zero image size into 1 × 1, which the next test treats as unknown and replaces
				// with "w" and "h".
				var file = CurrentImageFile();

				if (Width == 0)
					UpdateImage(file);
			}

			if (image == null || (width == 1 && height == 1))
			{
				width = v.ObjectForKey("w").FloatValue();
				height = v.ObjectForKey("h").FloatValue();
			}

			// "x" and "y" are the top-left corner: x 10, y 20, w 40, h 60 gives centre (30, 50).
			Center = new CCPoint(v.ObjectForKey("x").FloatValue() + Width / 2, v.ObjectForKey("y").FloatValue() + Height / 2);
			originalCenter = center;


			// Without an explicit "z", depth is the bottom edge: y 20 plus height 60 gives 80.
			if ((float)NumberValue("z") != 0)
				Z = (float)NumberValue("z");
			else
				Z = (float)NumberValue("y") + Height;

			HitPriority = (float)NumberValue("hitPriority");
			types = new NSDictionary();
			var tp = v.ObjectForKey("type").ToString();
			if (tp != null) types[tp] = NSObject.Wrap(true);
			var psTypes = v.ObjectForKey("types");
			if (psTypes is NSArray)
			{
				foreach (NSString typ in (NSArray)psTypes)
				{
					types[typ.ToString()] = NSObject.Wrap(true);
				}
			}

			if (IsType("person"))
			{
				var s = name;
				var regex = new System.Text.RegularExpressions.Regex("[0-9]");
				PersonType = regex.Replace(s, "");
			}
			else PersonType = null;

			// `defaultparts` is built from the top-level keys only. `parts` starts as a copy of
			// it, and afterwards the current position_state dictionary may override the hand, hat,
			// seat and necklace rects in `parts` alone.
			defaultparts = new Dictionary<string, DHRect>();

			var props = v;
			if (!(props.ObjectForKey("handx") is NSNull))
			{
				defaultparts["lefthand"] = new DHRect(CGRect.Make(props.ObjectForKey("handx").FloatValue() - 1, props.ObjectForKey("handy").FloatValue() - 1, 2, 2));
			}

			if (!(props.ObjectForKey("hand2x") is NSNull))
			{
				defaultparts["righthand"] = new DHRect(CGRect.Make(props.ObjectForKey("hand2x").FloatValue() - 1, props.ObjectForKey("hand2y").FloatValue() - 1, 2, 2));
			}

			if (!(props.ObjectForKey("hatx") is NSNull))
			{
				defaultparts["head"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() - 15, 30, 30));
				defaultparts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 22, 30, 30));
				defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 40, 30, 30));
				if (PersonType.IsEqualToString("boy"))
				{
					defaultparts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 13, props.ObjectForKey("haty").FloatValue() + 28, 30, 30));
					defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 11, props.ObjectForKey("haty").FloatValue() + 52, 30, 30));
				}

				if (PersonType.IsEqualToString("girl"))
					defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
				if (PersonType.IsEqualToString("daddy"))
					defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
			}

			if (!(props.ObjectForKey("seatx") is NSNull))
			{
				// The seat is a 140 × 140 rect centred on seatx, seaty.
				defaultparts["seat"] = new DHRect(CGRect.Make(props.ObjectForKey("seatx").FloatValue() - 70, props.ObjectForKey("seaty").FloatValue() - 70, 140, 140));
			}

			if (!(props.ObjectForKey("necklacex") is NSNull))
			{
				defaultparts["necklace"] = new DHRect(CGRect.Make(props.ObjectForKey("necklacex").FloatValue() - 15, props.ObjectForKey("necklacey").FloatValue(), 30, 70));
			}

			parts = new Dictionary<string, DHRect>(defaultparts);
			if (props != null)
			{
				if (!(props.ObjectForKey("handx") is NSNull))
				{
					parts["lefthand"] = new DHRect(CGRect.Make(props.ObjectForKey("handx").FloatValue() - 1, props.ObjectForKey("handy").FloatValue() - 1, 2, 2));
				}

				if (!(props.ObjectForKey("hand2x") is NSNull))
				{
					parts["righthand"] = new DHRect(CGRect.Make(props.ObjectForKey("hand2x").FloatValue() - 1, props.ObjectForKey("hand2y").FloatValue() - 1, 2, 2));
				}

				if (!(props.ObjectForKey("hatx") is NSNull))
				{
					parts["head"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() - 15, 30, 30));
					parts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 22, 30, 30));
					parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 40, 30, 30));
					if (PersonType.IsEqualToString("boy"))
					{
						parts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 13, props.ObjectForKey("haty").FloatValue() + 28, 30, 30));
						parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 11, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
					}

					if (PersonType.IsEqualToString("girl"))
						parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
					if (PersonType.IsEqualToString("daddy"))
						parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
				}

				if (!(props.ObjectForKey("seatx") is NSNull))
				{
					parts["seat"] = new DHRect(CGRect.Make(props.ObjectForKey("seatx").FloatValue() - 70, props.ObjectForKey("seaty").FloatValue() - 70, 140, 140));
				}

				if (!(props.ObjectForKey("necklacex") is NSNull))
				{
					parts["necklace"] = new DHRect(CGRect.Make(props.ObjectForKey("necklacex").FloatValue() - 15, props.ObjectForKey("necklacey").FloatValue(), 30, 70));
				}
			}

			if (!(props.ObjectForKey("handx") is NSNull))
			{
				defaultparts["lefthand"] = new DHRect(CGRect.Make(props.ObjectForKey("handx").FloatValue() - 1, props.ObjectForKey("handy").FloatValue() - 1, 2, 2));
			}

			if (!(props.ObjectForKey("hand2x") is NSNull))
			{
				defaultparts["righthand"] = new DHRect(CGRect.Make(props.ObjectForKey("hand2x").FloatValue() - 1, props.ObjectForKey("hand2y").FloatValue() - 1, 2, 2));
			}

			if (!(props.ObjectForKey("hatx") is NSNull))
			{
				defaultparts["head"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() - 15, 30, 30));
				defaultparts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 22, 30, 30));
				defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 40, 30, 30));
				if (PersonType.IsEqualToString("boy"))
				{
					defaultparts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 13, props.ObjectForKey("haty").FloatValue() + 28, 30, 30));
					defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 11, props.ObjectForKey("haty").FloatValue() + 52, 30, 30));
				}

				if (PersonType.IsEqualToString("girl"))
					defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
				if (PersonType.IsEqualToString("daddy"))
					defaultparts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() + 50, 30, 30));
			}

			if (!(props.ObjectForKey("seatx") is NSNull))
			{
				defaultparts["seat"] = new DHRect(CGRect.Make(props.ObjectForKey("seatx").FloatValue() - 70, props.ObjectForKey("seaty").FloatValue() - 70, 140, 140));
			}

			if (!(props.ObjectForKey("necklacex") is NSNull))
			{
				defaultparts["necklace"] = new DHRect(CGRect.Make(props.ObjectForKey("necklacex").FloatValue() - 15, props.ObjectForKey("necklacey").FloatValue(), 30, 70));
			}

			// A state dictionary such as values["sitting"] overrides rects in `parts` only;
			// `defaultparts` stays on the top-level values.
			props = values[position_state] as NSDictionary;
			if (props != null)
			{
				if (!(props.ObjectForKey("handx") is NSNull))
				{
					parts["lefthand"] = new DHRect(CGRect.Make(props.ObjectForKey("handx").FloatValue() - 1, props.ObjectForKey("handy").FloatValue() - 1, 2, 2));
				}

				if (!(props.ObjectForKey("hand2x") is NSNull))
				{
					parts["righthand"] = new DHRect(CGRect.Make(props.ObjectForKey("hand2x").FloatValue() - 1, props.ObjectForKey("hand2y").FloatValue() - 1, 2, 2));
				}

				if (!(props.ObjectForKey("hatx") is NSNull))
				{
					parts["head"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 15, props.ObjectForKey("haty").FloatValue() - 15, 30, 30));
					parts["glasses"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 22, 30, 30));
					parts["mask"] = new DHRect(CGRect.Make(props.ObjectForKey("hatx").FloatValue() - 17, props.ObjectForKey("haty").FloatValue() + 40, 30, 30));
					if (PersonType.IsEqualToString("boy"))
					{
						parts["glasses"] = new DHRect(CGRect.Make(v.ObjectForKey("hatx").FloatValue() - 13, v.ObjectForKey("haty").FloatValue() + 28, 30, 30));
						parts["mask"] = new DHRect(CGRect.Make(v.ObjectForKey("hatx").FloatValue() - 11, v.ObjectForKey("haty").FloatValue() + 50, 30, 30));
					}

					if (PersonType.IsEqualToString("girl"))
						parts["mask"] = new DHRect(CGRect.Make(v.ObjectForKey("hatx").FloatValue() - 15, v.ObjectForKey("haty").FloatValue() + 50, 30, 30));
					if (PersonType.IsEqualToString("daddy"))
						parts["mask"] = new DHRect(CGRect.Make(v.ObjectForKey("hatx").FloatValue() - 15, v.ObjectForKey("haty").FloatValue() + 50, 30, 30));
				}

				if (!(props.ObjectForKey("seatx") is NSNull))
				{
					parts["seat"] = new DHRect(CGRect.Make(props.ObjectForKey("seatx").FloatValue() - 70, props.ObjectForKey("seaty").FloatValue() - 70, 140, 140));
				}

				if (!(props.ObjectForKey("necklacex") is NSNull))
				{
					parts["necklace"] = new DHRect(CGRect.Make(props.ObjectForKey("necklacex").FloatValue() - 15, props.ObjectForKey("necklacey").FloatValue(), 30, 70));
				}
			}

			// The constructor applies "wearing" after this, and InitWithPlist loads `holding` and
			// `Wearing` after this.
			Wearing = null;
			holding = null;
		}

		/// <summary>
		/// Applies an incoming dictionary key by key, touching only keys that are present and going
		/// through the setters so each change is reported.
		/// </summary>
		public void UpdateWithDictionary(NSDictionary obDict)
		{
			LastStateDictionary = new NSDictionary();

			if (obDict["c"] != null)
				Center = new CCPoint(((NSDictionary)obDict["c"])["x"].FloatValue(), ((NSDictionary)obDict["c"])["y"].FloatValue());
			if (obDict["ps"] != null)
				Position_state = obDict["ps"]?.ToString();
			if (obDict["dps"] != null)
				Drop_position_state = obDict["dps"]?.ToString();
			if (obDict["state"] != null)
				State = obDict["state"]?.ToString();
			if (obDict["z"] != null)
				Z = obDict["z"].FloatValue();

			if (obDict["imageFile"] != null)
				imageFile = obDict["imageFile"]?.ToString();

			if (obDict["mv"] != null)
				moving = obDict["mv"].BoolValue();
			if (obDict["of"] != null)
				OverFetcher = obDict["of"].BoolValue();


			if (obDict["vx"] != null)
				Vector_x = obDict["vx"].FloatValue();
			if (obDict["vy"] != null)
				Vector_y = obDict["vy"].FloatValue();

			if (obDict["sync"] != null)
				ObjectSyncVal = obDict["sync"].IntValue();

			var sentValues = DHHouse.LoadPlist(obDict["values"]) as NSDictionary;

			if (sentValues != null)
			{
				if (sentValues["w"] != null)
				{
					width = sentValues["w"].FloatValue();
				}

				// When "h" arrives and the stored "w" is 0, the centre is recomputed from the
				// top-left "x" and "y" with the new size, and becomes the new original centre.
				if (sentValues["h"] != null)
				{
					height = sentValues["h"].FloatValue();

					if (NumberValue("w") == 0)
					{
						Center = new CCPoint((float)NumberValue("x") + Width / 2, (float)NumberValue("y") + Height / 2);
						originalCenter = Center;
					}
				}
			}

			values.AddEntriesFromDictionary(sentValues);
			if (sentValues != null)
			{
				// After merging, any key whose incoming string form is "<null>" is removed from
				// values, which lets a sender delete keys.
				foreach (string key in sentValues.Keys)
				{
					var s = sentValues[key]?.ToString();
					if (s != null && s.IsEqualToString("<null>"))
					{
						values.Remove(key);
					}
				}
			}

			// Only a true "open" is acted on: it opens a closed object and voids the room's object
			// cache.
			if (obDict["open"].BoolValue())
			{
				var wasOpen = obDict["open"].BoolValue();
				if (wasOpen != Open)
				{
					Open = wasOpen;
					Room.VoidObjectCache();
					var objs = Room.Objects;

				}
			}

			// Clearing at the end means values received here do not stay in DirtyValues.
			ClearState();
		}

		/// <summary>
		/// Builds a duplicate from startValues, so it starts in the initial state. It falls back to
		/// the original room when this object has none, and recursively copies everything held onto
		/// the same parts.
		/// </summary>
		public DHObject Copy()
		{
			var r = Room;
			var originalRoom = GetOriginalRoom();
			if (r == null) r = originalRoom;

			var vals = startValues;
			if (vals == null) vals = values;

			var newob = new DHObject(vals, r);
			
				r.AddObject(newob);

			if (holding != null)
			{
				foreach (string key in holding.Keys)
				{
					if (newob.holding == null) newob.holding = new NSDictionary();
					newob.holding[key] = new NSArray();
					// A part with an anchor rect holds one thing, not an array.
					foreach (DHObject ob in holding[key] as NSArray ?? new NSArray(holding[key]))
					{
						var cop = ob.Copy();
						newob.HoldOn(cop, key);
					}
				}
			}

			// Copies the original-room coordinates over the ones the constructor derived from the
			// room it was built in.
			newob.originalRoomX = originalRoomX;
			newob.originalRoomY = originalRoomY;
			return newob;
		}

		/// <summary>
		/// Detaches from any holder, then removes the object from its room and reports the deletion
		/// by uuid; objects it holds stay in its `holding`.
		/// </summary>
		public void Destroy()
		{
			Destroyed = true;
			if (held)
			{
				var key = held_by.WhereHolding(this);
				held_by.DropFrom(this, key);
			}

			Room.RemoveObject(this);

			MPCHandler.ObjectDeleted(uuid);
		}

		/// <summary>
		/// Bumps the sync counter and repeats the update on each holder up the chain, so a change
		/// deep in a stack marks every ancestor. At 32765 the next update wraps it to 0.
		/// </summary>
		public void Updated()
		{
			StoreState();

			ObjectSyncVal++;
			if (ObjectSyncVal > 32765)
				ObjectSyncVal = 0;

			if (held && held_by != this)
			{
				held_by.Updated();
			}

			MPCHandler.ObjectChanged(this);
		}


		/// <summary>
		/// Returns the nearest holder of that type, starting above this object and never this
		/// object itself; null when no holder matches.
		/// </summary>
		public DHObject GetHolderOfType(string type)
		{
			for (var parent = held_by; parent != null; parent = parent.held_by)
			{
				if (parent.IsType(type))
				{
					return parent;
				}
			}

			return null;
		}

		/// <summary>
		/// Loads the new image's size and keeps the bottom edge in place. Going from height 60 to
		/// 40 moves the centre down by 10, so the bottom stays at old Y + 30.
		/// </summary>
		public void UpdateImage(string newImageFile)
		{
			if (newImageFile == null)
				return;

			if (newImageFile.IsEqualToString(ImageFile))
				return;

			StoreState();
			var h = Height;
			imageFile = newImageFile.Copy();

			var v = DHHouse.imageSize(imageFile);
			width = v.Width;
			height = v.Height;

			// A zero size from the image lookup becomes 1, which CompleteInit reads as an unknown
			// size.
			if (width == 0) width = 1;
			if (height == 0) height = 1;

			MPCHandler.ObjectChanged(this);
			Center = new CCPoint(Center.X, Center.Y + (h - Height) / 2);
		}

		public object TempObject(string key)
		{
			tempvalues.TryGetValue(key, out var result);
			return result;
		}

		/// <summary>
		/// A non-null value replaces any existing entry; null removes the key.
		/// </summary>
		public void TempObject(string key, object val)
		{
			if (val != null)
			{
				if (tempvalues.ContainsKey(key))
				{
					tempvalues.Remove(key);
				}

				tempvalues.Add(key, val);
			}
			else
				tempvalues.Remove(key);
		}

		public NSObject ObjectValue(string key)
		{
			return values[key];
		}

		/// <summary>
		/// Null removes the key; only NSData and DHBlackboard values are reported and marked dirty,
		/// and any other value is stored without a report.
		/// </summary>
		public void ObjectValue(string key, object val)
		{
			if (val != null)
				values.SetObjectForKey(val, key);
			else
				values.Remove(key);

			if (val is NSData || val is DHBlackboard)
			{
				MPCHandler.ObjectChanged(this);
				DirtyValues.Add(key);
			}
		}

		public string String(string key)
		{
			return StringValue(key);
		}

		public string StringValue(string key)
		{
			return values.ObjectForKey(key).StringValue();
		}

		/// <summary>
		/// Null removes the key; an equal value returns without storing, reporting or marking
		/// dirty.
		/// </summary>
		public void StringValue(string key, string val)
		{
			if (val.IsEqualToString(values[key]?.ToString()))
				return;

			StoreState();

			if (val == null)
				values.Remove(key);
			else
				values.Add(key, val);
			MPCHandler.ObjectChanged(this);
			DirtyValues.Add(key);
		}

		public bool Bool(string key)
		{
			return BoolValue(key);
		}

		public bool BoolValue(string key)
		{
			return values.ObjectForKey(key).BoolValue();
		}

		public void Bool(string key, bool val)
		{
			BoolValue(key, val);
		}

		/// <summary>
		/// Also keeps the `surface` field in step when the key is "surface", so Surface reflects
		/// the change.
		/// </summary>
		public void BoolValue(string key, bool val)
		{
			if (val == BoolValue(key))
				return;

			StoreState();

			values.Add(key, val);

			if (key.IsEqualToString("surface"))
				surface = val;

			MPCHandler.ObjectChanged(this);
			DirtyValues.Add(key);
		}

		public float Value(string key)
		{
			return values.ObjectForKey(key).FloatValue();
		}

		public float ValueValue(string key)
		{
			return values.ObjectForKey(key).FloatValue();
		}

		public double NumberValue(string key)
		{
			return values.ObjectForKey(key).DoubleValue();
		}

		public void ValueValue(string key, double val)
		{
			NumberValue(key, val);
		}

		public void NumberValue(string key, double val)
		{
			// A value that is already stored is left as it is and not reported.
			if (val == NumberValue(key))
				return;

			StoreState();

			var v = values;

			v.Add(key, val);
			DirtyValues.Add(key);
			MPCHandler.ObjectChanged(this);
		}

		/// <summary>
		/// Returns a copy of the part name holding thing directly or inside that part's array; null
		/// when this object does not hold it.
		/// </summary>
		public string WhereHolding(DHObject thing)
		{
			if (holding != null)
			{
				foreach (string key in holding.Keys)
				{
					if (holding[key] == thing)
						return key.Copy();
					if (holding[key] is NSArray)
					{
						if (((NSArray)(holding[key])).Contains(thing))
							return key.Copy();
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Bottom of the scaled image: centre (100, 200), height 60 and scale 1.5 give (100, 245).
		/// </summary>
		public CCPoint GetBottomCenterPoint()
		{
			return new CCPoint(center.X, center.Y + height / 2 * (float)NumberValue("scale"));
		}

		/// <summary>
		/// Places a held object along its holder's sloped rail, in holder-relative coordinates. Y
		/// comes from X and "rail_angle", and scale from X and "rail_depth".
		/// </summary>
		public void SetPositionOnRail()
		{
			var parent = held_by;
			if (parent == null)
				return;

			var rail_angle = (float)parent.NumberValue("rail_angle");
			float here;
			// A positive angle measures from the holder's right end: holder width 200, angle 0.5,
			// X 50 gives here = 75 and Y = 72. A negative angle measures from the left.
			if (rail_angle > 0f)
				here = (parent.Width - Center.X) * rail_angle;
			else
				here = Center.X * -rail_angle;

			Center = new CCPoint(Center.X, here - 3);

			var rail_depth = parent.NumberValue("rail_depth");
			// With no depth, the centre snaps to whole pixels, plus 0.5 on odd sizes so edges land
			// on whole pixels: width 41 and X 72.3 give 72.5.
			if (rail_depth == 0)
			{
				var xoff = 0.0f;
				var yoff = 0.0f;

				if ((int)(Width) % 2 == 1) xoff = 0.5f;
				if ((int)(Height) % 2 == 1) yoff = 0.5f;

				Center = new CCPoint((float)Math.Floor(Center.X) + xoff, (float)System.Math.Floor(Center.Y) + yoff);
			}

			// Scale grows with depth across the holder: depth 0.4, width 200, X 50 with no
			// "rail-flip" gives 1 + 0.4 × 0.75 = 1.3.
			if (parent.NumberValue("rail-flip") != 0)
				NumberValue("scale", 1f + rail_depth * (Center.X / parent.Width));
			else
				NumberValue("scale", 1f + rail_depth * ((parent.Width - Center.X) / parent.Width));
		}


		public void PurgeStoredViews()
		{
			// Keys are copied into a list first, because removing from values while enumerating it
			// would break the loop.
			List<string> deleteKeys = new List<string>(values.Keys);
			foreach (string key in deleteKeys)
			{
				if (values[key].ToObject() is ObjectView)
				{
					values.Remove(key);

				}
			}

			tempvalues.Clear();
		}

	

		public DHObject MoveToSurface()
		{
			return MoveToSurface(0f);
		}


		/// <summary>
		/// Drops the object onto the nearest surface below its bottom centre, sets Z from that
		/// surface and returns it. Returns null without moving when the object is not movable.
		/// </summary>
		public DHObject MoveToSurface(float minz)
		{
			if (!movable)
				return null;

			//find nearest surface at [self GetBottomCenterPoint]
			var arr = room.FindNearestSurfaceAtPointMinZ(this, GetBottomCenterPoint(), minz);
			var pt = ((DHPoint)arr[0]).CGPointValue();
			// The point before the drop, minus "yoffset", which PlaceAtMinz adds back after this
			// returns.
			var oldPoint = new CCPoint(Center.X, Center.Y - (float)NumberValue("yoffset"));
			var y = pt.Y - (height / 2 * (float)NumberValue("scale"));
			Center = new CCPoint(pt.X, y);


			var t = arr[1];
			if (t is not NSNull)
			{
				var surface = (DHObject)t;
				var surfaceOffset = 0;
				float maxHeight = (int)surface.NumberValue("surface_height");
				// A surface with depth places the object at a random band row: maxHeight 20 and
				// random 5 move it 5 lower and leave surfaceOffset 15, so Z = surface.Z − 15.
				if (maxHeight > 0)
				{
					surfaceOffset = Utils.arc4random() % (int)maxHeight;
					Center = new CCPoint(Center.X, Center.Y + surfaceOffset);
					surfaceOffset = (int)(maxHeight - surfaceOffset);
				}

				if (surface.BoolValue("floor"))
					Z = GetBottomCenterPoint().Y - surfaceOffset;
				else
					Z = surface.Z - surfaceOffset;

				z += (float)NumberValue("zoffset");
				z += (float)surface.NumberValue("zoffset");
				// If the object was already inside the surface's band it stays where it was: band
				// top y 100, maxHeight 20 and old Y 108 give offset 12, so Z = surface.Z − 12 plus
				// both zoffsets.
				if (maxHeight > 0 && oldPoint.Y >= y && oldPoint.Y <= y + maxHeight)
				{
					Center = new CCPoint(oldPoint.X, oldPoint.Y);
					var offset = maxHeight - (Center.Y - y);
					Z = surface.Z - offset;
					Z += (float)NumberValue("zoffset");
					Z += (float)surface.NumberValue("zoffset");
				}

				return surface;
			}

			// With no surface found, depth is the object's own bottom edge plus its "zoffset".
			Z = GetBottomCenterPoint().Y;
			Z += (float)NumberValue("zoffset");
			return null;
		}

		public void StartMoving()
		{
			moving = true;
			// The "moving" position state also rebuilds the part rects for that pose.
			Position_state = "moving";
			BoolValue("onsurface", false);
			OnSurface = null;
			positionTrail.Clear();
			positionTrailFlag = false;
		}

		public void StopMoving()
		{
			moving = false;
			// With an animator set and no "put_as_normal", the vector and trail are kept after the
			// drag ends.
			if (Animator_method == null || BoolValue("put_as_normal"))
			{
				vector_y = vector_x = 0;
				positionTrail.Clear();
				positionTrailFlag = false;
			}

			// Only clears the state it set itself; another position state set while moving is
			// kept.
			if (Position_state.IsEqualToString("moving"))
				Position_state = "";
		}

		/// <summary>
		/// Appends a trail record with speed and unit direction from the previous record. Zero
		/// elapsed time or zero distance returns early, so nothing divides by zero. From (0, 0)
		/// half a second earlier to (30, 40) gives speed 100 and unit (0.6, 0.8); the first record
		/// has speed 0.
		/// </summary>
		public void StoreMovingPosition(CCPoint p)
		{
			positionTrailFlag = false;
			double speed = 0;
			double Xunit = 0;
			double Yunit = 0;
			if (positionTrail.Count > 0)
			{
				var lastRecord = positionTrail[positionTrail.Count - 1];
				var lastseen = ((NSDate)lastRecord[1]).Date;

				var tofrom = DateTime.Now.Subtract(lastseen);

				if (tofrom.TotalSeconds == 0)
				{
					return;
				}

				var lastPoint = ((DHPoint)lastRecord[0]).CGPointValue();

				Xunit = p.X - lastPoint.X;
				Yunit = p.Y - lastPoint.Y;
				var magnitude = Math.Sqrt((Xunit * Xunit) + (Yunit * Yunit));

				if (magnitude == 0)
				{
					return;
				}

				speed = magnitude / tofrom.TotalSeconds;
				Xunit = Xunit / magnitude;
				Yunit = Yunit / magnitude;

			}

			var rec = new NSArray(new DHPoint(p), NSObject.Wrap(ObjectTime()), NSObject.Wrap(speed), NSObject.Wrap(Xunit), NSObject.Wrap(Yunit));
			positionTrail.Add(rec);
			// Only the last five records are kept.
			if (positionTrail.Count > 5) positionTrail.RemoveAt(0);
		}

		public DHObject PlaceAt(CCPoint point)
		{
			return PlaceAtMinz(point, 0f);
		}

		/// <summary>
		/// Puts the object at a point, clamps it inside the room where no neighbouring room exists
		/// on that side, then lets it fall to a surface and records that surface in OnSurface.
		/// </summary>
		public DHObject PlaceAtMinz(CCPoint point, float minz)
		{
			moving = false;

			Center = point;

			if ((float)NumberValue("z") > 0.0f)
			{
				Z = (float)NumberValue("z");
			}
			else
			{
				Z = GetBottomCenterPoint().Y;
			}

			// "dont_drop" objects stay exactly where placed, with no clamping and no surface.
			if (BoolValue("dont_drop"))
				return null;

			// In a room 800 wide, an object 40 wide is kept within X 20 to 780 unless a room lies
			// beyond that edge.
			if (Center.X < width / 2 && DHHouse.SharedDHHouse().GetRoomAlongRightUp(room, -1, 0) == null)
			{
				Center = new CCPoint(width / 2, Center.Y);
			}

			if (Center.X > room.Width - width / 2 && DHHouse.SharedDHHouse().GetRoomAlongRightUp(room, 1, 0) == null)
			{
				Center = new CCPoint(room.Width - width / 2, Center.Y);
			}

			var surface = MoveToSurface(minz);

			if ((float)NumberValue("yoffset") != 0)
			{
				Center = new CCPoint(Center.X, Center.Y + (float)NumberValue("yoffset"));
			}

			OnSurface = surface;
			return surface;
		}

		/// <summary>
		/// Lookup order: states[state + position_state] wins, then states[state], then "image".
		/// State "open" with position "held" tries "openheld" first.
		/// </summary>
		public string CurrentImageFile()
		{
			var imageFile = StringValue("image");

			var states = values["states"] as NSDictionary;
			if (states == null)
				return imageFile;

			var stateImage = states[state];
			if (stateImage is not NSNull)
				imageFile = stateImage.ToString();

			var stateImage2 = states[state + position_state];
			if (stateImage2 is not NSNull)
				return stateImage2.ToString();

			return imageFile;
		}

		/// <summary>
		/// Same lookup as CurrentImageFile, using "overlay" and "overlaystates".
		/// </summary>
		public string CurrentOverlayImageFile()
		{
			var imageFile = StringValue("overlay");

			var states = values["overlaystates"] as NSDictionary;
			if (states == null)
				return imageFile;

			var stateImage = states[state];
			if (stateImage is not NSNull)
				imageFile = stateImage.ToString();

			var stateImage2 = states[state + position_state];
			if (stateImage2 is not NSNull)
				return stateImage2.ToString();

			return imageFile;
		}

		public bool HasInteraction()
		{
			return interactions.Count > 0;
		}


		public bool HasPart(string part)
		{
			return GetRectFor(part) != null;
		}


		public DHRect GetRectFor(string part)
		{
			parts.TryGetValue(part, out var result);
			return result;
		}

		/// <summary>
		/// With fetcher set, the rect comes from `defaultparts` and ignores the current position
		/// state.
		/// </summary>
		public DHRect GetRectForFetcher(string part, bool fetcher)
		{
			if (!fetcher)
				return GetRectFor(part);

			defaultparts.TryGetValue(part, out var result);
			return result;
		}

		//return the object for a part, or if the part holds an array, the first object
		public DHObject GetObjectOn(string part)
		{
			if (holding == null)
				return null;

			var o = holding.ObjectForKey(part);
			if (o is NSArray)
				return ((NSArray)o).Count > 0 ? (DHObject)((NSArray)o)[0] : null;
			if (o is DHObject)
				return (DHObject)o;

			return null;
		}

		/// <summary>
		/// Returns the part's array, its single object, or an empty array when nothing is held
		/// there.
		/// </summary>
		public NSObject GetObjectsOn(string part)
		{
			if (holding != null)
			{
				var o = holding.ObjectForKey(part);
				if (o is NSArray)
					return (NSArray)o;
				if (o is DHObject)
					return o;
			}

			return new NSArray();
		}


		/// <summary>
		/// Depth-first list of everything held, each object followed by what it holds; worn objects
		/// are not included.
		/// </summary>
		public NSArray AllHeldObjects()
		{
			var returnObjects = new NSArray();
			if (holding == null)
				return returnObjects;

			foreach (string key in holding.Keys)
			{
				object v = holding.ObjectForKey(key);
				if (v is DHObject)
				{
					returnObjects.Add((DHObject)v);
					returnObjects.AddAll(((DHObject)v).AllHeldObjects());
				}
				else if (v is NSArray)
				{
					foreach (DHObject subv in (NSArray)v)
					{
						returnObjects.Add(subv);
						returnObjects.AddAll(subv.AllHeldObjects());
					}
				}
			}

			return returnObjects;
		}

		/// <summary>
		/// One level only: the worn items, without what they hold.
		/// </summary>
		public NSArray AllWornObjects()
		{
			var returnObjects = new NSArray();
			if (Wearing == null)
				return returnObjects;

			foreach (string key in Wearing.Keys)
			{
				returnObjects.Add(Wearing[key]);
			}

			return returnObjects;
		}

		/// <summary>
		/// Takes thing from any previous holder, brings it into this room and off the room list,
		/// then stores it on part.
		/// </summary>
		public void HoldOn(DHObject thing, string part)
		{
			if (thing == null || part == null) return;
			if (thing.held ) thing.held_by.Drop(thing);
			if (holding == null)
				holding = new NSDictionary();

			if (thing.Room != Room)
			{
				if (thing.Room != null ) thing.Room.MoveObjectToRoom(thing,Room);
				else Room.AddObject(thing);
			}

			room.RemoveObject(thing);

			// A part with a rect holds one object, and SetObjectForKey replaces whatever was
			// stored there; any other name holds an array that grows, and a duplicate is only
			// logged.
			if (parts.ContainsKey(part))
			{
				holding.SetObjectForKey(thing, part);
			}
			else
			{
				if (holding.ObjectForKey(part) is NSNull)
				{
					var array = new NSArray();
					holding.SetObjectForKey(array, part);
				}

				if (!((NSArray)(holding[part])).Contains(thing))
					((NSArray)(holding.ObjectForKey(part))).Add(thing);
				else {
					Utils.Log("not good");
				}
			}

		thing.held_by = this;
			// The held thing takes the holder's raw z, while its Z getter reads the top holder's
			// depth.
			thing.Z = z;
			thing.Position_state = "held";
			// With "held_state_specific", each part gets its own position state; glasses share
			// "held_head", and other parts keep "held".
			if (thing.BoolValue("held_state_specific"))
			{
				if (part.IsEqualToString("righthand")) thing.Position_state = "held_right";
				else if (part.IsEqualToString("lefthand")) thing.Position_state = "held_left";
				else if (part.IsEqualToString("head")) thing.Position_state = "held_head";
				else if (part.IsEqualToString("glasses")) thing.Position_state = "held_head";
				else if (part.IsEqualToString("necklace")) thing.Position_state = "held_necklace";
			}
			// Updated bubbles up through the new holder chain, so every ancestor is marked changed
			// too.
			thing.Updated();
			thing.Vector_x = 0;
			thing.Vector_y = 0;
			MPCHandler.ObjectAdded(thing);
		}

		public void Debug()
		{
			Utils.Log("values:" + values.ToString());
		}

		/// <summary>
		/// True when holder is any ancestor, never when it is this object itself: a cup in the hand
		/// of a person sitting on a wheelchair is held by the wheelchair.
		/// </summary>
		public bool IsHeldBy(DHObject holder)
		{
			var h = this;
			while (h.held)
			{
				h = h.held_by;
				if (h == holder)
					return true;
			}

			return false;
		}

		/// <summary>
		/// The "type" inside the thing's "clothes" dictionary names its slot, and each slot holds
		/// one item. Any item already there is taken off, put back in the room and returned.
		/// </summary>
		public DHObject Wear(DHObject thing) // return any old objects being replaced
		{
			StoreState();
			thing.Room.RemoveObject(thing);
			if (Wearing == null)
				Wearing = new NSDictionary();
			var ty = thing.values.ObjectForKey("clothes") as NSDictionary;
			string type = ty.ObjectForKey("type").ToString();

			var result = Wearing.ObjectForKey(type) as DHObject;
			if (result != null)
			{
				Takeoff(result);
			}

			Wearing.SetObjectForKey(thing, type);
			thing.held_by = this;

			MPCHandler.ObjectChanged(this);
			MPCHandler.ObjectAdded(thing);

			return result;
		}

		public bool held => held_by != null;

		public bool Held => held_by != null;

		/// <summary>
		/// The item goes back into this wearer's room and loses its holder link.
		/// </summary>
		public void Takeoff(DHObject thing)
		{
			var ty = thing.values.ObjectForKey("clothes") as NSDictionary;
			var type = ty.ObjectForKey("type").ToString();

			room.AddObject(thing);
			Wearing.Remove(type);
			thing.held_by = null;
		}

		public void Drop(DHObject thing)
		{
			var part = WhereHolding(thing);

			DropFrom(thing, part);
		}

		//drop an object from a part
		public void DropFrom(DHObject thing, string part)
		{
			if (thing == null)
				return;

			if (thing.held_by != this)
				return;

			if (part != null)
			{
				if (holding.ObjectForKey(part) is NSArray)
				{
					((NSArray)(holding.ObjectForKey(part))).Remove(thing);
				}
				else{ holding.SetValueForKey(null, part); }
			}

			thing.held_by = null;
			thing.Position_state = "";
			Room.AddObject(thing);
			thing.Updated();

			Updated(); //see changed view
			MPCHandler.ObjectAdded(thing);
		}

		/// <summary>
		/// Held centres are relative to the holder's top-left corner: a holder at (100, 200) sized
		/// 40 × 60 has its corner at (80, 170), so a child at (10, 20) sits at (90, 190).
		/// </summary>
		public CCPoint GetCenterInRoom()
		{
			var result = Center;
			for (var parent = held_by; parent != null; parent = parent.held_by)
				result = new CCPoint(result.X + parent.Center.X - parent.Width / 2, result.Y + parent.Center.Y - parent.Height / 2);

			return result;
		}

		/// <summary>
		/// Detaches the object, restores startValues and the start state and image, rebuilds
		/// centre, Z and scale from "x", "y", "z", then adds it to its original room. Objects it
		/// holds stay in `holding`.
		/// </summary>
		public void Reset()
		{
			if (held)
			{
				var key = held_by.WhereHolding(this);
				held_by.DropFrom(this, key);
			}

			Room.RemoveObject(this);

			values = startValues.MutableDeepCopy();

			if (BoolValue("sit_person_sat"))
			{
				Utils.Log("wtf");
			}
	Center = originalCenter;

			moving = false;
			State = "";
			Position_state = "";
			Drop_position_state = "";
			if (StringValue("position") != null)
				Position_state = StringValue("position");
			if (StringValue("state") != null)
				State = StringValue("state");
			// The image is reloaded before the centre is recomputed, so the centre uses the
			// restored size.
			UpdateImage(CurrentImageFile());
			Center = new CCPoint((float)NumberValue("x") + Width / 2, (float)NumberValue("y") + Height / 2);
			if (NumberValue("z") != 0)
				Z = (float)NumberValue("z");
			else
				Z = GetBottomCenterPoint().Y;

			if (NumberValue("scale") == 0)
				NumberValue("scale", 1);

			var originalRoom = GetOriginalRoom();
			if (originalRoom != null) originalRoom.AddObject(this);
		}

		/// <summary>
		/// Looks the room up in the current layout first and falls back to the default layout.
		/// </summary>
		public DHRoom GetOriginalRoom()
		{
			var h = DHHouse.SharedDHHouse();
			var r = h.GetRoomAtPositionLeftHeight(originalRoomX, originalRoomY);
			if (r != null) return r;
			return h.GetRoomAtDefaultPositionLeftHeight(originalRoomX, originalRoomY);
		}

		/// <summary>
		/// Collects this object's subject interactions that match theObject, then theObject's
		/// non-subject interactions that match this object. Each must match isMoving and not be a
		/// placing interaction.
		/// </summary>
		public List<DHInteraction> InteractsWithWhileMoving(DHObject theObject, bool isMoving)
		{
			var results = new List<DHInteraction>();
			foreach (var interaction in interactions)
			{
				DHInteraction toadd = null;
				if (interaction.Subject && interaction.Moving == isMoving && !interaction.Placing)
				{
					// A type or name filter must match; an interaction matching both is still
					// added once. With no filter it always applies.
					if (interaction.For_type != null || interaction.For_object != null)
					{
						if (interaction.For_type != null && theObject.IsType(interaction.For_type))
						{
							toadd = interaction;
						}

						if (interaction.For_object != null && interaction.For_object.IsEqualToString(theObject.Name))
						{
							toadd = interaction;
						}
					}
					else
					{
						toadd = interaction;
					}
				}

				if (toadd != null)
				{
					results.Add(toadd);
				}
			}

			foreach (var interaction in theObject.Interactions)
			{
				DHInteraction toadd = null;
				if (!interaction.Subject && interaction.Moving == isMoving && !interaction.Placing)
				{
					if (interaction.For_type != null || interaction.For_object != null)
					{
						if (interaction.For_type != null && IsType(interaction.For_type))
						{
							toadd = interaction;
						}

						if (interaction.For_object != null && interaction.For_object.IsEqualToString(Name))
						{
							toadd = interaction;
						}
					}
					else
					{
						toadd = interaction;
					}
				}

				if (toadd != null)
				{
					results.Add(toadd);
				}
			}

			return results;
		}

		/// <summary>
		/// Fraction closed for a door, from "open_at_x" and the side its hinge is on, with 60
		/// pixels left out of the travel.
		/// </summary>
		public float GetPercentageClosed()
		{
			// fixed_side
			float closedX;
			if (StringValue("fixed_side").IsEqualToString("left"))
			{
				// Left-fixed: rect from 0 to 200 and open_at_x 100 give closedX 130, so (200 − 60
				// − 70) / 140 = 0.5.
				closedX = (float)NumberValue("open_at_x") + 30;
				if (closedX > CGRect.GetMaxX(Rect))
					closedX = CGRect.GetMaxX(Rect);

				if (closedX < CGRect.GetMinX(Rect) + 60)
					closedX = CGRect.GetMinX(Rect) + 60;

				return (Width - 60 - (CGRect.GetMaxX(Rect) - closedX)) / (Width - 60);
			}

			// Right-fixed: open_at_x 100 gives closedX 70, clamped to [minX, maxX − 60], so (140 −
			// 70) / 140 = 0.5 for the same rect.
			closedX = (float)NumberValue("open_at_x") - 30;
			if (closedX < CGRect.GetMinX(Rect))
				closedX = CGRect.GetMinX(Rect);
			if (closedX > CGRect.GetMaxX(Rect) - 60)
				closedX = CGRect.GetMaxX(Rect) - 60;
			return (Width - 60 - (closedX - CGRect.GetMinX(Rect))) / (Width - 60);
		}

		/// <summary>
		/// Stores the current hunger, time included, minus 30 as the new base, and resets the
		/// eating time. Hunger 20 with 50 seconds since eating gives 70, so 40 is stored; the
		/// result can go below 0.
		/// </summary>
		public void UpdateHunger(DHObject food)
		{
			var percHungry = GetHunger();

			NumberValue("lastate", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			percHungry -= 30;
			NumberValue("hunger", percHungry);
		}

		//hunger
		public float GetHunger()
		{
			var percHungry = (float)NumberValue("hunger");
			// Hunger rises by the seconds since eating and is capped at 100.
			var timeSinceEat = (float)((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - NumberValue("lastate")) / 1000);
			// Hunger 10 with 25.5 seconds since eating gives 35.5.
			percHungry += timeSinceEat;
			if (percHungry > 100f)
				percHungry = 100f;

			return percHungry;
		}

		/// <summary>
		/// Updates both the field and the "sound" value, so the change is reported and marked
		/// dirty.
		/// </summary>
		public void ChangeSound(string sound)
		{
			if (soundFile.IsEqualToString(sound))
				return;

			soundFile = sound.Copy();
			StringValue("sound", sound);
		}

		/// <summary>
		/// Each "holding" entry maps a part to one name or a list of names. Each name is found in
		/// the room, held on that part and centred on the part's rect.
		/// </summary>
		public void initHeldObjects()
		{
			var heldDict = values.ObjectForKey("holding") as NSDictionary;
			if (heldDict == null)
				return;

			foreach (string part in heldDict.Keys)
			{
				var obname = heldDict.ObjectForKey(part);
				NSArray names;
				if (obname is NSString)
					names = new NSArray((NSString)obname);
				else
					names = (NSArray)obname;

				foreach (NSString name in names)
				{
					var holdingob = Room.FindObjectWithName(name.ToString());
					if (holdingob != null)
					{
						HoldOn(holdingob, part);
						holdingob.UpdateImage(holdingob.CurrentImageFile());
						var r = GetRectForFetcher(part, false);
						// A necklace hangs with its top edge at the rect's top; other parts are
						// centred only when their rect has a width.
						if (part.IsEqualToString("necklace"))
							holdingob.Center = new CCPoint(CGRect.GetMidX(r.CGRectValue()), CGRect.GetMinY(r.CGRectValue()) + holdingob.Height / 2);
						else
							if (r != null && r.CGRectValue().size.Width > 0) holdingob.Center = new CCPoint(CGRect.GetMidX(r.CGRectValue()), CGRect.GetMidY(r.CGRectValue()));
					}
				}
			}
		}

		public bool IsType(string ctype)
		{
			if (types == null)
				return false;
			
			return (types.ObjectForKey (ctype).BoolValue());
		}

		public void StoreState()
		{
		}

		/// <summary>
		/// Also drops the snapshot UpdateWithDictionary started.
		/// </summary>
		public void ClearState()
		{
			LastStateDictionary = null;
			DirtyValues.Clear();
		}


		/// <summary>
		/// Writes the object as the dictionary InitWithPlist reads. A measured width above 1 is
		/// saved into "w" and "h" first, so a reload keeps the loaded image size.
		/// </summary>
		public NSDictionary Plist()
		{
			if (Width > 1)
			{
				NumberValue("w", width);
				NumberValue("h", height);
			}

			NSDictionary sv = null;
			// startValues are written only for rubbish, people and clothes; for other objects
			// InitWithPlist rebuilds them from values.
			if (BoolValue("rubbish") || IsType("person") || IsType("clothes"))
				sv = startValues;

			var d = new NSDictionary();
			d["uuid"] = NSObject.Wrap(uuid);
			d["c"] = new DHPoint(center);
			d["oc"] = new DHPoint(originalCenter);
			d["z"] = NSObject.Wrap(z);
			// "nif" is true when no width is stored; InitWithPlist then skips the saved centre and
			// depth and keeps what CompleteInit computed.
			d["nif"] = NSObject.Wrap(NumberValue("w") == 0);
			d["values"] = values;
			d["vx"] = NSObject.Wrap(vector_x);
			d["vy"] = NSObject.Wrap(vector_y);
			d["of"] = NSObject.Wrap(overFetcher);
			d["open"] = NSObject.Wrap(open);
			d["mv"] = NSObject.Wrap(moving);
			d["originalRoomY"] = NSObject.Wrap(originalRoomY);
			d["originalRoomX"] = NSObject.Wrap(originalRoomX);
			d["state"] = NSObject.Wrap(state);
			d["ps"] = NSObject.Wrap(position_state);
			d["dps"] = NSObject.Wrap(drop_position_state);
			d["sync"] = NSObject.Wrap(ObjectSyncVal);

			d["startValues"] = sv;

			if (imageFile != null && (NumberValue("w") != 0))
				d["imageFile"] = NSObject.Wrap(imageFile);
			if (holding != null)
				d["holding"] = holding;
			if (Wearing != null)
				d["wearing"] = Wearing;

			return d;
		}

		void EncodeWithCoder(NSCoder encoder)
		{
		}

		/// <summary>
		/// Restores an object from Plist output on an instance made with the empty constructor.
		/// CompleteInit runs before holding and Wearing are loaded, because it resets both to null.
		/// </summary>
		public void InitWithPlist(NSDictionary p)
		{
			DHHouse.LoadPlist(p["objects"]);
			values = (NSDictionary)DHHouse.LoadPlist(p.ObjectForKey("values"));
			startValues = null;
			if (p.ObjectForKey("startValues") is not NSNull)
				startValues = (NSDictionary)DHHouse.LoadPlist(p.ObjectForKey("startValues"));
			if (startValues == null)
				startValues = values.MutableDeepCopy();
			Position_state = p.ObjectForKey("ps").ToString();
			State = p.ObjectForKey("state").ToString();
			imageFile = p.ObjectForKey("imageFile").ToString();
			ObjectSyncVal = p["sync"].IntValue();
			uuid = p.ObjectForKey("uuid").ToString();
			CompleteInit();

			Wearing = (NSDictionary)DHHouse.LoadPlist(p.ObjectForKey("wearing"));
			holding = (NSDictionary)DHHouse.LoadPlist(p.ObjectForKey("holding"));
			// Loaded held and worn objects get their holder link pointed back at this object.
			if (holding != null)
			{
				foreach (var key in holding.Keys)
				{
					var thing = holding.ObjectForKey(key);
					if (thing is DHObject)
					{
						((DHObject)thing).held_by = this;
					}
					else
						foreach (DHObject o in (NSArray)thing) o.held_by = this;
				}
			}

			if (Wearing != null)
			{
				foreach (var key in Wearing.Keys)
				{
					((DHObject)Wearing.ObjectForKey(key)).held_by = this;
				}
			}

			if (!p.ObjectForKey("nif").BoolValue())
			{
				if (p.ObjectForKey("c").ToObject() != null)
					Center = ((DHPoint)DHHouse.LoadPlist(p.ObjectForKey("c"))).CGPointValue();
				if (p.ObjectForKey("oc").ToObject() != null)
					originalCenter = ((DHPoint)DHHouse.LoadPlist(p.ObjectForKey("oc"))).CGPointValue();
				Z = p.ObjectForKey("z").FloatValue();
			}

			Open = p.ObjectForKey("open").BoolValue();
			originalRoomX = p.ObjectForKey("originalRoomX").IntValue();
			originalRoomY = p.ObjectForKey("originalRoomY").IntValue();
		}

		/// <summary>
		/// Weight of this object plus everything it holds directly, each of which adds its own
		/// load. Own weight counts only while neither it nor its direct holder is moving.
		/// </summary>
		public float TotalWeight()
		{
			float weight = 0;
			if (!moving && (held_by == null || !held_by.Moving))
			{
				float ow = (float)NumberValue("weight");
				// With no "weight", area sets it: 100 × 50 gives 1.
				if (ow == 0)
					ow = width * height / 5000;

				if (IsType("slurpee_cup"))
				{
					ow = ow * (float)NumberValue("full") / 100.0f;
				}

				// "eatenN" states reduce weight by quarters: "eaten2" keeps half, and "eaten4"
				// counts as 3.5 and keeps an eighth.
				if (State.Length > 5 && State.Substring(0, 5).IsEqualToString("eaten"))
				{
					float idx = int.Parse(State.Substring(5));
					if (idx == 4) idx = 3.5f; //last bit not eaten
					ow = ow * (4 - idx) / 4;
				}

				weight += ow;
			}

			// AllHeldObjects goes all the way down, and each thing's TotalWeight takes in what it
			// holds, so only what this object holds itself is added.
			foreach (DHObject o in AllHeldObjects())
			{
				if (o.held_by == this)
					weight += o.TotalWeight();
			}

			return weight;
		}


		/// <summary>
		/// Mean of the recorded speeds, cached until the next StoreMovingPosition; fewer than two
		/// records give 0.
		/// </summary>
		public double MovingSpeed()
		{
			if (positionTrailFlag) return positionTrailSpeed;
			if (positionTrail.Count < 2) return 0.0f;
			double speed = 0;
			foreach (NSArray rec in positionTrail)
			{
				speed += rec[2].FloatValue();
			}

			speed /= positionTrail.Count;
			positionTrailSpeed = speed;
			positionTrailFlag = true;
			return speed;
		}

		/// <summary>
		/// Mean of the unit directions, so its length is at most 1 and shrinks when direction
		/// varies: (1, 0) and (0, 1) average to (0.5, 0.5).
		/// </summary>
		public DHVector MovingVector()
		{
			if (positionTrail.Count < 2) return default(DHVector);
			double x = 0; double y = 0;
			foreach (NSArray rec in positionTrail)
			{
				var dx = rec[3].FloatValue();
				var dy = rec[4].FloatValue();
				x += dx;
				y += dy;

			}

			positionTrailVector.dx = x / positionTrail.Count;
			positionTrailVector.dy = y / positionTrail.Count;
			return positionTrailVector;
		}

		public void MPCsetTime(DateTime date)
		{
			MPCtime = date;
		}

		/// <summary>
		/// Trail records take this time, so a clock set through MPCsetTime replaces the local one.
		/// </summary>
		public DateTime? ObjectTime()
		{
			if (MPCtime != null) return MPCtime;
			return DateTime.Now;
		}

		/// <summary>
		/// When the object is collected, it is unregistered from DHHouse.
		/// </summary>
		~DHObject()
		{
			DHHouse.UnregisterObject(this);
		}

		/// <summary>
		/// These serialisers write nothing for this type; Plist is the form it is saved in.
		/// </summary>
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

		/// <summary>
		/// Equality is reference identity, so two objects with equal values are still distinct.
		/// </summary>
		public override bool Equals(NSObject obj)
		{
			return this == obj;
		}
	}
}
