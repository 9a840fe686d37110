	/*
	 * Shows the people who can be brought into the current room, grouped into sets: set 0 is the
	 * family list, and sets 1 onwards come from the house's people sets. DrawRect rebuilds one
	 * container view per set but fills only the current one, then calls LayoutSubviews.
	 * LayoutSubviews swaps in fresh views for people queued by UpdatePerson and animates each
	 * view's alpha and touchability from its room. SwitchSet and its callers pick the set and
	 * trigger a redraw, and Selected replaces a family member of the same person type.
	 */
	using System;
	using System.Collections.Generic;
	using CocosSharp;
	using ExtensionMethods;

	namespace BriroVia
	{
		public class FetcherView : DHView
		{
			protected DHHouse house;
			protected RoomView roomView;
			protected List<DHObject> people;
			protected List<List<DHObject>> people_sets;
			protected List<DHObject> current;
			protected List<DHView> set_views;
			protected List<DHObject> needs_update;
			protected int current_set;
			protected DHImageView bgv;
			protected DHButton switch_sets;

			protected List<String> set_names;
			protected DHView defaultFamilyView;

			/// <summary>
			/// Set only while DrawRect calls LayoutSubviews, which shortens its animation from 0.25
			/// s to 0.01 s.
			/// </summary>
			protected bool inRedraw = false;

			public static FetcherView SharedFetcherView;

			public FetcherView (CGRect frame) : base(frame)
			{
				DHHouse house = DHHouse.SharedDHHouse ();
				SharedFetcherView = this;
				current_set = 0;
				needs_update = new List<DHObject> ();

				// A set's index selects its name, which becomes the switch button's image; the
				// list length also bounds the index that SwitchSet accepts.
				set_names = new List<string> { "family", "daddys", "mummys", "girls", "boys", "babies", "grandparents", "pets" };

				MPCignore = true;

				// When this app is present, two more names are inserted, e.g. the 8 names become
				// 10 and every later name moves up by two.
				if(DHHouse.AppPresent("mybriroviaschool")) {
					set_names.Insert(1, "daddys");
					set_names.Insert(3, "mummys");
				}

				if(DHHouse.AppPresent("mybriroviahospital")) {
					set_names.Insert(set_names.Count - 4, "daddys");
				}
			}

			public void UpdatePerson (DHObject person)
			{
				// A wheelchair is tracked through the occupant of its seat, and any other object
				// through the person holding it, so the queue only ever holds people.
				if (person == null) {
					return;
				}
				else if (person.IsType ("wheelchair")) {
					person = person.GetObjectOn ("seat");
				}
				else if (!person.IsType ("person")) {
					person = person.GetHolderOfType ("person");
				}

				if (person == null) {
					return;
				}

				// Each person is queued once; LayoutSubviews rebuilds their views and then clears
				// the queue.
				if (needs_update.Contains (person)) {
					return;
				}
				needs_update.Add (person);
				SetNeedsLayout ();
			}

			public void MoveToFetcher (ObjectView person)
			{
				person.Object.OverFetcher = false;
				// Before the person leaves, held children fixed to the room are dropped back into
				// their parent view. Interactions are cleared on both sides, and particle emitters
				// are removed.
				foreach (DHView view in person.AllSubViews) {
					if (view is ObjectView) {
						if (((ObjectView)view).Object.Bool ("fixed_to_room")) {
							((ObjectView)view.Superview).Drop ((ObjectView)view);
						}
						if (((ObjectView)view).InteractingWith != null) {
							((ObjectView)view).InteractingWith.InteractingWith = null;
						}
						((ObjectView)view).InteractingWith = null;
					} else if (view is ParticleEmitter) {
						view.RemoveFromSuperview ();
					}
				}

				DHRoom newroom = DHHouse.SharedDHHouse ().GetRoomAtPositionLeftHeight (1000, 1000);
				person.Object.Room.MoveObjectToRoom (person.Object, newroom);
				person.Object.OverFetcher = false;

				person.RemoveFromSuperview ();
				SetNeedsLayout ();
			}

			public override void DrawRect (CGRect rect)
			{
				if (!DHHouse.SharedDHHouse ().HouseLoaded) {
					return;
				}

				Utils.Log ("FetcherView DrawRect");

				// Everything except buttons is removed, so switch_sets survives redraws while the
				// set containers are rebuilt. The loop runs over a copy because removal changes
				// Subviews.
				foreach (DHView sub in new List<DHView> (Subviews)) {
					if (!(sub is DHButton)) {
						sub.RemoveFromSuperview ();
					}
				}

				DHImage bgi = DHImage.ImageNamed ("fetcher_bg.png");
				bgv = new DHImageView (bgi);
				AddSubview (bgv);
				SendSubviewToBack (bgv);
				bgv.Frame = CGRect.Make (1024 - bgi.Size.Width, 0, bgi.Size.Width, bgi.Size.Height);
				// Only this second frame takes effect: the image moves 90 points right and loses
				// 90 points of width. For example, a 500-wide image sits at x 614 with width 410.
				bgv.Frame = CGRect.Make (1024 - bgi.Size.Width + 90, 0, bgi.Size.Width - 90, bgi.Size.Height);
				bgv.UserInteractionEnabled = false;
				if (!DHHouse.isPad ()) {
					bgv.Center = new CCPoint (bgv.Center.X, bgv.Center.Y - 20);
					bgv.Alpha = 0.75f;
				}

				if (people == null) {
					people = DHHouse.SharedDHHouse ().GetPeople ();
					people_sets = DHHouse.SharedDHHouse ().GetPeopleSets ();
				}
				float right = CGRect.GetMaxX (Bounds) - 100;
				right += 100;

				set_views = new List<DHView> ();
				DHView setv = new DHView (CGRect.Make (0, CGRect.GetMinY (bgv.Bounds), 1024, 768));
				setv.MPCignore = true;
				AddSubview (setv);
				set_views.Add (setv);
				// set_views[0] always holds the family; Selected and LayoutSubviews treat it as
				// the family stack.
				defaultFamilyView = setv;

				if (current_set == 0) {
					foreach (DHObject obj in people) {

						ObjectView ov = new ObjectView (obj, true, "f1");

						// Family views are drawn at half scale. A quarter of the unscaled width is
						// half the scaled width, so each view's right edge lands on right, and the
						// next person sits one scaled width further left.
						CCPoint pt = new CCPoint (right - CGRect.GetWidth (ov.Bounds) / 4, CGRect.GetHeight (ov.Bounds) / 4 + 10);

						// A seated person is drawn as the wheelchair view, raised by a quarter of
						// how much taller the chair's view is than the person.
						if (obj.held && obj.held_by.IsType ("wheelchair")) {
							ov = new ObjectView (obj.held_by, true, "f1");
							ov.Center = new CCPoint (pt.X, pt.Y - (CGRect.GetHeight (ov.Bounds) - obj.Height) / 4);
						} else {
							ov.Center = pt;
						}

						setv.AddSubview (ov);
						ov.DrawRect ();

						ov.FetcherPoint = pt;
						ov.Scale = 0.5f;
						ov.FetcherScale = 0.5f;
						if (obj.Room == roomView?.Room) {
							ov.Alpha = 0;
						}
						// Members already in the shown room, or carried by another person, are
						// invisible and untouchable.
						if (obj.Room == roomView?.Room || (obj.held && obj.held_by.IsType ("person"))) {
							ov.Alpha = 0;
							ov.UserInteractionEnabled = false;
						} else {
							ov.Alpha = 1;
							ov.UserInteractionEnabled = true;
						}

						right -= CGRect.GetWidth (ov.Bounds) * 0.5f;
					}
				}
				setv.Alpha = (current_set == 0) ? 1 : 0;

				int s = 1;
				foreach (List<DHObject> set in people_sets) {
					setv = new DHView (CGRect.Make (0, CGRect.GetMinY (bgv.Bounds), 1024, 768));
					setv.MPCignore = true;
					AddSubview (setv);
					set_views.Add (setv);

					right = CGRect.GetMaxX (Bounds) - 100;
					if (current_set == s) {
						foreach (DHObject obj in set) {
							ObjectView ov = new ObjectView (obj, true, "f");
							float width = 150f;
							float height = 360 / set.Count;
							float oh = ov.Bounds.Size.Height;
							float ow = ov.Bounds.Size.Width;

							// The scale fits the view's height to 150 points. It shrinks further
							// if the scaled width exceeds the slot, which is 360 integer-divided
							// by the set size (7 people give 51), and is capped at 0.9. Example: 4
							// people give a slot of 90, and a 100×300 view gets 0.5, so it takes
							// 50 and leaves 40 of spacing.
							float scale = width / oh;
							if (ow * scale > height) {
								scale = height / ow;
							}
							if (scale > 0.9f) {
								scale = 0.9f;
							}

							float hspace = height - ow * scale;

							// The sizes above come from the person's own view, before it is
							// swapped for the wheelchair view.
							if (obj.held && obj.held_by.IsType ("wheelchair")) {
								ov = new ObjectView (obj.held_by, true, "f");
							}
							setv.AddSubview (ov);
							ov.DrawRect ();

							// Positioning is skipped for a NaN scale, edge or width, leaving the
							// view where it was added.
							if (!float.IsNaN (scale) && !float.IsNaN (right) && (!float.IsNaN (ow))) {
								ov.Center = new CCPoint ((float)Math.Ceiling (right - ow * scale / 2), (float)Math.Ceiling (oh * scale / 2) + 5);
								ov.Scale = scale;

								right -= CGRect.GetWidth (ov.Bounds) * scale + hspace;

								if (obj.Room == roomView?.Room) {
									ov.Alpha = 0.2f;
								}

								ov.FetcherScale = scale;
								ov.FetcherPoint = ov.Center;
							}
						}
					}
					s++;
				}

				// The button is created once, hidden, and kept across redraws; tapping it runs
				// NextSet.
				if (switch_sets == null) {

					DHImage next = DHImage.ImageNamed ("family.png");
					switch_sets = new DHButton ();
					switch_sets.AddTargetActionForControlEvents (NextSet, UIControlEvent.TouchUpInside);
					switch_sets.SetImageForState (next, UIControlState.Normal);
					switch_sets.Frame = CGRect.Make (1024 - next.Size.Width, CGRect.GetMinY (bgv.Frame) + (DHHouse.isPad () ? 10 : 20), next.Size.Width, next.Size.Height);
					AddSubview (switch_sets);
					switch_sets.Hidden = true;
				}

				if (roomView == null) {
					return;
				}

				inRedraw = true;
				LayoutSubviews ();
				inRedraw = false;
			}

			public void SwitchSet (int set)
			{
				// A repeat of the current index is ignored only once a list is chosen, so the
				// first call after Reset always takes effect.
				if (set == current_set && current != null) {
					return;
				}

				// Out-of-range indexes fall back to the family set, e.g. with 7 sets and 10 names,
				// index 8 becomes 0. With no sets loaded, the null comparison is false and only
				// the name count applies.
				if (set > people_sets?.Count) {
					set = 0;
				}
				if (set >= set_names.Count) {
					set = 0;
				}

				current_set = set;
				current = (current_set == 0) ? people : people_sets [current_set - 1];

				switch_sets?.SetImageForState (DHImage.ImageNamed (set_names [set] + ".png"), UIControlState.Normal);
                SetNeedsDisplay();
            }

            public void SwitchToSetForObject(DHObject obj) {
            	if(obj.IsType("wheelchair")) {
            		obj = obj.GetObjectOn("seat");
            	}
                int to_switch = current_set;

                if(current?.Contains(obj) ?? false) {
                    return;
                }

                // The family list wins. Otherwise the last set that contains the object is chosen,
                // numbered from 1; if no set contains it, the index stays the same.
                if(people.Contains(obj)) {
                    to_switch = 0;
                } else {
                    int i = 0;
                    foreach(List<DHObject> peoples in people_sets) {
                        i++;
                        if(peoples.Contains(obj)) {
                            to_switch = i;
                        }
                    }
                }

                SwitchSet(to_switch);
            }

			void NextSet ()
			{
				int next = current_set + 1;
				if (next >= set_views.Count) {
					next = 0;
				}
				SwitchSet (next);
			}

			public void StopTimer ()
			{
			}

			public void SetTimer ()
			{
			}

			public void ShowMainSet ()
			{
				SwitchSet (0);
			}

			public override void LayoutSubviews ()
			{
				if (roomView == null) {
					return;
				}

				if (people_sets == null) {
					return;
				}

				// Model flags are turned into queue entries here; only the people sets are
				// scanned, not the family list.
				foreach (List<DHObject> pset in people_sets) {
					foreach (DHObject person in pset) {
						if (person.NeedsFetcherUpdate) {
							UpdatePerson (person);
							person.NeedsFetcherUpdate = false;
						}
					}
				}

				DHRoom roomRoom = roomView.Room;

				MPCHandler mpcmgr = MPCHandler.Singleton ();
				// Each queued person's views are replaced with fresh ones that reuse the old UUID
				// suffix, scale, alpha and fetcher point. If the old view sat inside a wheelchair
				// view, the wheelchair view is the one replaced.
				foreach (DHObject person in needs_update) {
					foreach (DHView view in AllSubViews) {
						if (view is ObjectView) {
							ObjectView ov = view as ObjectView;
							if (ov.Object == person) {
								ObjectView nov;
								if (person.held && person.held_by.IsType ("wheelchair")) {
									nov = new ObjectView (person.held_by, true, ov.GetUuidSuffix ());
								} else {
									nov = new ObjectView (person, true, ov.GetUuidSuffix ());
								}
								if (ov.Superview is ObjectView && ((ObjectView)ov.Superview).Object.IsType("wheelchair")) {
									ov = (ObjectView) ov.Superview;
								}
								ov.Superview.AddSubview (nov);
								nov.DrawRect ();
								nov.Scale = ov.Scale;
								nov.Center = ov.FetcherPoint;
								nov.Alpha = ov.Alpha;
								nov.FetcherScale = ov.FetcherScale;
								nov.FetcherPoint = ov.FetcherPoint;
								if (person.held && person.held_by.IsType ("wheelchair")) {
									nov.Center = new CCPoint (nov.FetcherPoint.X, nov.FetcherPoint.Y - (CGRect.GetHeight (nov.Bounds) - person.Height) / 4);
								}
								ov.RemoveFromSuperview ();
							}
						}
					}
				}
				needs_update.Clear ();

				List<DHObject> all = new List<DHObject> ();
				all.AddRange (people);
				foreach (List<DHObject> set in people_sets) {
					all.AddRange (set);
				}

				bgv.Alpha = current_set == 0 ? 0.8f : 0.5f;

				var allviews = AllSubViews;

				Animate (inRedraw ? 0.01 : 0.25, 0, UIViewAnimationOption.AllowUserInteraction, () => {
					foreach (DHObject obj in all) {
						foreach(DHView v in allviews) {
							// Matches top-level views that show the object, or a wheelchair with
							// it on the seat; views nested inside another ObjectView follow their
							// parent.
							if (v is ObjectView && (((ObjectView)v).Object == obj || ((ObjectView) v).Object.GetObjectOn("seat") == obj) && !(v.Superview is ObjectView)) {
								float a = v.Alpha;
								float na = a;
								bool stack = v.Superview == set_views [0];
								// Outside the shown room, and in the family stack only when not
								// held by a person, a view is opaque and touchable. In the room
								// while over the fetcher, it is 0.7 and untouchable. Otherwise it
								// is hidden: 0 in the family stack and 0.2 in other sets.
								if (obj.Room != roomView.Room && obj.Room != roomRoom && (!stack || !obj.held || !obj.held_by.IsType ("person"))) {
									na = 1;
									v.UserInteractionEnabled = true;
								} else if (obj.Room == roomView.Room && obj.OverFetcher) {
									v.UserInteractionEnabled = false;
									na = 0.7f;
								} else {
									na = 0;
									v.UserInteractionEnabled = false;
								}
								if (a != na && na > 0) {
									v.Alpha = na;
								}
								if (na == 0) {
									v.Alpha = stack ? 0 : 0.2f;
								}
							}
						}
					}
				}, null);
			}

			public void SetRoom (RoomView room)
			{
				roomView = room;
				SetNeedsLayout ();
			}

			/// <summary>
			/// The cached lists are dropped, so the next DrawRect fetches them from the house
			/// again. current is cleared so that SwitchSet re-applies even the same index.
			/// </summary>
			public void Reset ()
			{
				people = null;
				people_sets = null;
				set_views = null;
				current = null;
				SetNeedsDisplay ();
			}

			public void Selected (ObjectView objectView)
			{
				DHObject obj = objectView.Object;
				bool seat = false;
				if (obj.IsType ("wheelchair")) {
					obj = obj.GetObjectOn ("seat");
					seat = true;
				}

				string newp_type = obj.PersonType;

				List<DHObject> fresh = new List<DHObject> (5);

				// Every family member of the chosen type is replaced by the chosen object, keeping
				// the family's size and order; if two members share that type, both become the
				// chosen object.
				foreach (DHObject person in people) {
					if (newp_type.IsEqualToString (person.PersonType)) {
						fresh.Add (obj);
					} else {
						fresh.Add (person);
					}
				}

				people.Clear ();
				people.AddRange (fresh);
				DHHouse.SetFamily (fresh);

				ObjectView ov;

				if (obj.held && obj.held_by.IsType ("wheelchair")) {
					ov = new ObjectView (obj.held_by, true, objectView.GetUuidSuffix ());
				} else {
					ov = new ObjectView (obj, true, objectView.GetUuidSuffix ());
				}
				objectView.Superview.AddSubview (ov);
				ov.DrawRect ();

				ov.FetcherScale = objectView.FetcherScale;
				ov.FetcherPoint = objectView.FetcherPoint;

				ov.Center = ov.FetcherPoint;
				if (seat) {
					ov.Center = new CCPoint (ov.FetcherPoint.X, ov.FetcherPoint.Y - (CGRect.GetHeight (ov.Bounds) - obj.Height) / 4);
				}

				ov.Scale = ov.FetcherScale;
				ov.Alpha = 0;
				ov.UserInteractionEnabled = false;

				// When the pick came from another set, the family container's view of that type is
				// replaced as well. Every subview there is cast to ObjectView.
				if (objectView.Superview != defaultFamilyView) {
					DHView v = defaultFamilyView;

					foreach (DHView sub in new List<DHView> (v.Subviews)) {
						if (newp_type.IsEqualToString (((ObjectView)sub).Object.PersonType)) {
							if (obj.held && obj.held_by.IsType ("wheelchair")) {
								ov = new ObjectView (obj.held_by, true);
							} else {
								ov = new ObjectView (obj, true);
							}
							v.AddSubview (ov);
							ov.DrawRect ();
							ov.Center = ((ObjectView)sub).FetcherPoint;
							ov.Scale = 0.5f;
							ov.FetcherScale = 0.5f;
							ov.FetcherPoint = ((ObjectView)sub).FetcherPoint;
							if (obj.held && obj.held_by.IsType ("wheelchair")) {
								ov.Center = new CCPoint (ov.FetcherPoint.X, ov.FetcherPoint.Y - (CGRect.GetHeight (ov.Bounds) - obj.Height) / 4);
							}
							ov.Alpha = 0;
							ov.UserInteractionEnabled = false;
							sub.RemoveFromSuperview ();
						}
					}
				}
			}

			public override DHView HitTest (CCPoint point)
			{
				DHView result;

				// Only the current set's children and the buttons accept touches; until DrawRect
				// has built set_views for the loaded house (before the load, after Reset) only the
				// buttons do.
				foreach (DHView v in (set_views?.Count > current_set) ? set_views [current_set].Subviews : new List<DHView> ()) {
					result = v.HitTest (v.ConvertPointFromView (point, this));
					if (result != null) {
						return result;
					}
				}
				// After the current set, only buttons among direct subviews are tested; returning
				// null means the fetcher itself never takes the touch.
				foreach (DHView sub in Subviews) {
					if (sub is DHButton) {
						result = sub.HitTest (sub.ConvertPointFromView (point, this));
						if (result != null) {
							return result;
						}
					}
				}
				return null;
			}
		}
	}
