using System;
using System.Collections.Generic;
using System.Linq;
using Claunia.PropertyList;
using CocosSharp;
using ExtensionMethods;

namespace BriroVia
{
	/// <summary>
	/// Where a room stands in the house: rooms from the left, floors from the ground.
	/// </summary>
	public struct DHRoomPosition
	{
		public int FromLeft;
		public int FromGround;
	}

	/// <summary>
	/// One room of the house, built from its dictionary: its values (image, size, place in the
	/// house, the app it belongs to, the ways out that are blocked) and its objects.
	/// </summary>
	public class DHRoom : DHValue
	{
		readonly List<DHObject> objects = new List<DHObject>();
		List<DHObject> objectCache;

		public NSDictionary Values { get; private set; }

		public DHRoom()
		{
		}

		public DHRoom(NSDictionary dict, DHHouse house)
		{
			Values = dict.MutableDeepCopy();
			Values.Remove("objects");
			if (dict["objects"] is NSArray list)
			{
				foreach (NSDictionary od in list)
					AddObject(new DHObject(od, this));
			}
		}

		public NSDictionary Plist()
		{
			var d = new NSDictionary();
			d["values"] = Values;
			d["objects"] = new NSArray(objects.ToArray<NSObject>());
			return d;
		}

		public void InitWithPlist(NSDictionary p)
		{
			Values = (NSDictionary)DHHouse.LoadPlist(p["values"]);
			foreach (DHObject ob in (NSArray)DHHouse.LoadPlist(p["objects"]))
			{
				AddObject(ob);
				TakeIn(ob);
			}
		}

		/// <summary>
		/// What the object holds or wears, at any depth, is in its room too.
		/// </summary>
		void TakeIn(DHObject ob)
		{
			ob.Room = this;
			foreach (DHObject h in ob.AllHeldObjects())
				TakeIn(h);
			foreach (DHObject w in ob.AllWornObjects())
				TakeIn(w);
		}

		public DHRoomPosition GetRoomPosForApp(string app)
		{
			return new DHRoomPosition { FromLeft = Values["posFromLeft"].IntValue(), FromGround = Values["posFromGround"].IntValue() };
		}

		public int RoomNumFromLeft => GetRoomPosForApp(DHHouse.Activity?.PackageName).FromLeft;

		public int RoomNumFromGround => GetRoomPosForApp(DHHouse.Activity?.PackageName).FromGround;

		public float Width => Values["width"] is NSNumber w ? (float)w.ToDouble() : 1024;

		public float Height => Values["height"] is NSNumber h ? (float)h.ToDouble() : 768;

		public string Image => Values["image"].StringValue();

		/// <summary>
		/// The app of the family the room comes with; empty for the house's own rooms.
		/// </summary>
		public string ForApp => Values["forapp"].StringValue() ?? "";

		public bool BlockLeft => Values["blockLeft"].BoolValue();

		public bool BlockRight => Values["blockRight"].BoolValue();

		public bool BlockUp
		{
			get => Values["blockUp"].BoolValue();
			set => Values["blockUp"] = Wrap(value);
		}

		public bool BlockDown => Values["blockDown"].BoolValue();

		/// <summary>
		/// How far down the room reaches on screen; nothing is put in front of it.
		/// </summary>
		public float GetScreenEdge()
		{
			return Values["screenEdge"] is NSNumber e ? (float)e.ToDouble() : Height;
		}

		public float PhoneOffset => Values["phoneOffset"].FloatValue();

		/// <summary>
		/// The objects standing in the room, back to front; kept until the room changes.
		/// </summary>
		public List<DHObject> Objects => objectCache ??= objects.OrderBy(o => o.Z).ToList();

		public List<DHObject> AllObjects()
		{
			return new List<DHObject>(objects);
		}

		public void VoidObjectCache()
		{
			objectCache = null;
		}

		public void AddObject(DHObject ob)
		{
			if (!objects.Contains(ob))
				objects.Add(ob);
			ob.Room = this;
			VoidObjectCache();
		}

		public void RemoveObject(DHObject ob)
		{
			objects.Remove(ob);
			VoidObjectCache();
		}

		public void MoveObjectToRoom(DHObject ob, DHRoom room)
		{
			if (room == null || room == this)
				return;
			RemoveObject(ob);
			room.AddObject(ob);
		}

		public DHObject FindObjectWithName(string name)
		{
			return FindObjectsWithName(name).FirstOrDefault();
		}

		/// <summary>
		/// The objects of that name, held ones too.
		/// </summary>
		public List<DHObject> FindObjectsWithName(string name)
		{
			return Everything().Where(o => o.Name.IsEqualToString(name)).ToList();
		}

		public List<DHObject> FindObjectsWithType(string type)
		{
			return objects.Where(o => o.IsType(type)).ToList();
		}

		public List<DHObject> FindAllObjectsWithType(string type)
		{
			return Everything().Where(o => o.IsType(type)).ToList();
		}

		IEnumerable<DHObject> Everything()
		{
			foreach (var o in objects.ToList())
			{
				yield return o;
				foreach (DHObject h in o.AllHeldObjects())
					yield return h;
			}
		}

		/// <summary>
		/// Where something dropped at the point comes to rest: the top of the nearest surface
		/// below it in front of minz, a floor where it is, or the foot of the room. Gives the
		/// resting point and the surface, or NSNull when it rests on none.
		/// </summary>
		public NSArray FindNearestSurfaceAtPointMinZ(DHObject thing, CCPoint point, float minz)
		{
			var carried = thing.AllHeldObjects();
			DHObject best = null;
			float bestTop = 0, bestRank = 0;
			foreach (var s in objects)
			{
				if (!s.Surface || s == thing || s.Hidden || s.Destroyed || carried.Contains(s) || (s.Z < minz && !s.BoolValue("floor")))
					continue;
				var r = s.Rect;
				float top = CGRect.GetMinY(r);
				// A floor is a band whose depth is the thing's own bottom: what is let go over it
				// rests where it is, no further back than minz.
				if (s.BoolValue("floor"))
					top = Math.Max(top, Math.Max(point.Y, minz));
				if (point.X < CGRect.GetMinX(r) || point.X > CGRect.GetMaxX(r) || point.Y > CGRect.GetMaxY(r) || top > CGRect.GetMaxY(r))
					continue;
				bool below = top >= point.Y;
				bool bestBelow = best != null && bestTop >= point.Y;
				// A floor takes the thing only when no other surface below the point does.
				float rank = s.BoolValue("floor") ? float.MaxValue : top;
				// A surface below the point wins over one the point is inside; among those below
				// the nearest, and among those around the point the one in front.
				if (best == null || (below && (!bestBelow || rank < bestRank)) || (!below && !bestBelow && s.Z > best.Z))
				{
					best = s;
					bestTop = top;
					bestRank = rank;
				}
			}
			if (best == null)
				return new NSArray(new DHPoint(new CCPoint(point.X, GetScreenEdge())), NSNull.Null);
			return new NSArray(new DHPoint(new CCPoint(point.X, bestTop)), best);
		}

		/// <summary>
		/// A surface moved: what rested on it finds its place again.
		/// </summary>
		public void SurfaceMoved(DHObject surface)
		{
			VoidObjectCache();
			foreach (var o in objects.ToList())
			{
				if (o.OnSurface == surface && !o.Moving && !o.held)
					o.MoveToSurface();
			}
		}
	}
}
