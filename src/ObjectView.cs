/*
 * Renders one DHObject as a view in a nested room hierarchy, where objects a thing holds become
 * child ObjectViews of their holder's view, and handles its touching, dragging, dropping, holding,
 * wearing and sitting. The constructor sizes the view from the object and calls UpdateImage, which
 * picks the image file, sets Bounds and requests a redraw. DrawRect then builds the sprites:
 * people are composited with their clothing, and frames, mask and overlay are added. On the first
 * draw only, DrawRect also creates the child views for held objects, starts animators and makes
 * ghost views. While dragging, StartMoving lifts the view into the RoomView, DoInteractions tests
 * it against the room's other object views to Wear, Hold, Sit or run an Interactions method, and
 * PutDownAtMinZ settles it onto a surface. Part names, hold_callback values and interaction
 * actions are resolved by reflection on Holders or Interactions after upper-casing their first
 * letter, for example "lefthand" becomes "Lefthand".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CocosSharp;
using Box2D.Dynamics;
using Claunia.PropertyList;
using ExtensionMethods;

namespace BriroVia
{
	/// <summary>
	/// The view keeps its own copy of position, image and transparency state, which is
	/// resynchronised from Object by UpdateImage, DrawRect and UpdatePosition.
	/// </summary>
	public class ObjectView: DHView
	{
		/// <summary>
		/// Copied onto a ghost in CreateGhostView together with MPCisLocalTouch, so the ghost keeps
		/// the original's local-touch state.
		/// </summary>
		public bool MPClocalDrag { get; set; }
		public bool MPCisLocalTouch { get; set; }
		public DHObject Object;
		private FISound   sound;
		private FISound   finishingSound;
		private float     muteLevel;
		/// <summary>
		/// Set at the end of the first full DrawRect; every later draw returns before holding
		/// views, animators and ghosts are created again.
		/// </summary>
		private bool      Drawn_once = false;
		/// <summary>
		/// Read and set by the parent's initialiseAnimators, so each view runs its animation_name
		/// action only once.
		/// </summary>
		private bool Anims_initialised = false;
		/// <summary>
		/// Holds the last clothing sprite built in DrawRect; it is reset to null at the start of
		/// each person draw.
		/// </summary>
		private CCSprite Clothing = null;
		private bool disposed = false;
		/// <summary>
		/// UpdateImage compares against this to skip redundant redraws; IsTransparentAtXAndY and
		/// IntersectsWith use it as the image to sample.
		/// </summary>
		private string CurrentImage = null;
		private string CurrentOverlayImage = null;
		private string SoundFile;
		/// <summary>
		/// Opaque flag per 4x4 pixel cell, stored row-major with width round(Object.Width/4); it is
		/// built lazily and cleared whenever the image changes.
		/// </summary>
		private bool[]TransparencyData = null;
		/// <summary>
		/// Snapshot of the object's sync counter taken at construction and on each draw;
		/// HasObjectChanged compares it with the live value.
		/// </summary>
		private int ObjectSyncVal;
		private string BackgroundSoundFile = null;
		
		public DHObject MyObject { get; private set; }

		/// <summary>
		/// Walks up the superview chain to the nearest RoomView. It returns null once the view is
		/// detached, so callers such as Reset read it before removal.
		/// </summary>
		public RoomView RoomView {
			get {
				DHView p = this;
				while (p != null) {
					if (p is RoomView) {
						return (RoomView)p;
					}
					p = p.superview;
				}
				return null;
			}
		}

		public override CCPoint AnchorPoint {
			set {
				// Turns the 0..1 anchor into an offset of the sprites from the view centre, so the
				// image stays put while the pivot moves. Anchor (0,0) on 100x50 bounds gives
				// (0.5*100, 0.5*50) = (50,25).
				CCPoint p = new CCPoint((0.5f - value.X) * Bounds.size.Width, (0.5f - value.Y) * Bounds.size.Height);
				if (this.Sprite != null) {
					Sprite.Position = p;
				}
				if (this.Overlaysprite != null) {
					Overlaysprite.Position = p;
				}
				base.AnchorPoint = value;
			}
		}

		public AVAudioPlayer BackgroundSound { 
			get; 
			private set;
		}

		/// <summary>
		/// The setter first divides out the old mute factor to recover the unmuted volume, then
		/// applies the new one. For example, volume 0.4 at mute 0.5 gives 0.8, and setting mute
		/// 0.75 gives 0.8*0.25 = 0.2. With no background sound the value is not stored at all.
		/// </summary>
		public float MuteLevel {
			get { return muteLevel; }
			set {
				if (BackgroundSound == null) {
					return;
				}
				var maxvol = BackgroundSound.Volume;
				// Skips the division at volume 0 or mute 1, where it would divide by zero or
				// recover nothing.
				if (maxvol > 0 && muteLevel < 1) {
					maxvol /= (1 - muteLevel);
				}
				muteLevel = value;
				maxvol *= (1 - muteLevel);
				BackgroundSound.Volume = maxvol;
			}
		}
		
		/// <summary>
		/// Changed only through InteractingWithInteraction, so the stop hook and the room's
		/// continuous-interaction list stay in step with it.
		/// </summary>
		protected ObjectView _interactingWith = null;
		public DHInteraction InteractingWithAction { get; set; }

		public ObjectView InteractingWith {
			get { return _interactingWith; }
			// Assigning through the property always clears InteractingWithAction as well, because
			// the action passed is null.
			set { 
				InteractingWithInteraction(value, null); 
			}
		}
		
		public bool ForFetcher { get; private set; }
		
		public CCPoint FetcherPoint { get; set; }

		public float FetcherScale { get; set; }
		
		public ObjectView Ghost { get; set; }
		
		public ObjectView GhostOf { get; set; }
		
		public bool Animating { get; set; }
		
		public bool AwaitingPlacing { get; set; }
		
		public bool InteractionsDisabled { get; set; }

		public bool InteractingWithFrameLock { get; set; }

		public Box2D.Dynamics.b2Body B2Body { get; set; }
		
		public bool AnimationsDisabled { get; set; }

		public NSDictionary TryWearing { get; private set; }
		
		public CCSprite Overlaysprite { get; private set; }
		
		public DHObject GetObject() {
			return Object;
		}
		
		public ObjectView(DHObject ob) : this(ob, false) {
		}
		
		public ObjectView(DHObject ob, bool fetcher) : this(ob, fetcher, null) {
		}
		
		/// <summary>
		/// Fetcher views get no Uuid. Room views take the object's uuid, with "+suffix" added for
		/// extra copies such as ghosts, so that copies stay distinguishable.
		/// </summary>
		public ObjectView(DHObject ob, bool fetcher, string uuidsuffix) {
			CGRect rect = CGRect.Make(0, 0, ob.Width, ob.Height);
			this.Frame = rect;

			if (!fetcher && uuidsuffix == null) {
				this.Uuid = ob.uuid;
			}
			
			if (!fetcher && uuidsuffix != null) {
				this.Uuid = ob.uuid + "+" + uuidsuffix;
			}

			// A "mirror" copy never runs animators.
			if (uuidsuffix.IsEqualToString("mirror")) {
				this.AnimationsDisabled = true;
			}
			
			this.B2Body = null;
			CurrentImage = null;
			this.GhostOf = null;
			this.Ghost = null;
			this.Object = ob;
			this.Drawn_once = false;
			this.Anims_initialised = false;
			this.ForFetcher = fetcher;
			this.MPCignore = fetcher;
			this.ObjectSyncVal = ob.ObjectSyncVal;
			this.Rotation = ob.Rotation;
			// Must follow the assignment of Object and ForFetcher, because UpdateImage reads both
			// to choose the image and bounds.
			UpdateImage();

			// Immovable objects with no sound, no door, no video and no action ignore touches
			// entirely.
			if (!Object.Movable && Object.SoundFile == null && !Object.door && Object.StringValue("video") == null && Object.StringValue("action") == null) {
				this.UserInteractionEnabled = false;
			}
			this.TransparencyData = null;
			this.TryWearing = new NSDictionary();
			
			// The private copy is what ChangeSound compares against to detect a real change of
			// sound.
			this.SoundFile = Object.SoundFile.Copy();
			
			this.MPCisLocalTouch = true;

			Layer.ZPosition = 0;
		}
		
		public void SwingToPoint(CCPoint touch) {
			// The pivot is the bottom-middle of the object's rect (its minimum Y).
			CCPoint swingbase = new CCPoint(CGRect.GetMidX(Object.Rect), CGRect.GetMinY(Object.Rect));
			// The names are crossed: ydif holds the X difference and xdif the Y difference, so the
			// atan below measures the angle from the vertical axis.
			double ydif = touch.X - swingbase.X;
			double xdif = touch.Y - swingbase.Y;
			// Nudges a zero divisor so a touch level with the pivot still yields an angle close to
			// ±90 degrees.
			if (xdif == 0) {
				xdif = 0.00001;
			}
			ydif /= xdif;
			double newangle = -Math.Atan(ydif) + Object.NumberValue("angle_offset");
			// Atan covers only half a turn, so a touch on the other side of the pivot adds pi to
			// flip the direction.
			if (xdif < 0) newangle += Math.PI;
			double oldangle = Object.NumberValue("angle");
			Object.NumberValue("angle", newangle);
			double angle_change = newangle - oldangle;
			// Only the stored angular velocity is clamped to ±0.12 radians per call; the angle
			// itself follows the touch freely. For example, going from 0 to 0.5 radians stores a
			// velocity of 0.12.
			double angle_change_limit = 0.12;
			if (angle_change > angle_change_limit) {
				angle_change = angle_change_limit;
			}
			if (angle_change < -angle_change_limit) {
				angle_change = -angle_change_limit;
			}
			Object.NumberValue("angular_velocity", angle_change);
			// The object stores radians, but view rotation is in degrees.
			this.Rotation = (float)(newangle*180/Math.PI);
			// The view is centred at the swing base height so that it rotates around the pivot.
			this.Center = new CCPoint(Object.Center.X, Object.Center.Y - (CGRect.GetHeight(Object.Rect) / 2));
		}
		
		/// <summary>
		/// Moves the anchor and the centre onto the hinge edge, so the 3D rotation swings around
		/// that edge. door_angle falls back to 120 when it is unset (0).
		/// </summary>
		public void DoCocosDoorTransform() {
			this.AnchorPoint = new CCPoint(0, 0);
			float ang = (float)Object.NumberValue("door_angle");
			if (ang == 0) ang = 120;
			// A top hinge only changes the camera when the door is open and sets no rotation.
			if (Object.StringValue("hinge").IsEqualToString("top")) {
				this.AnchorPoint = new CCPoint(0.5f, 0);
				this.Center = new CCPoint(Object.Center.X, Object.Center.Y - Object.Height / 2);
				if (Object.Open) {
					this.Camera.CenterInWorldspace = new CCPoint3(0, -1, 1);
				}
			} else if (Object.StringValue("hinge").IsEqualToString("right")) {
				this.AnchorPoint = new CCPoint(1, .5f);
				this.Center = new CCPoint(Object.Center.X + Object.Width / 2, Object.Center.Y);
				if (Object.Open) {
					this.Rotate3DangleX = -ang;
				} else {
					this.Rotate3DangleX = 0;
				}
			} else if (Object.StringValue("hinge").IsEqualToString("bottom")) {
				this.AnchorPoint = new CCPoint(0.5f, 1);
				this.Center = new CCPoint(Object.Center.X, Object.Center.Y + Object.Height / 2);
				if (Object.Open) {
					this.Rotate3DangleY = ang;
				} else {
					this.Rotate3DangleY = 0;
				}
			} else {
				this.AnchorPoint = new CCPoint(0, 0.5f);
				this.Center = new CCPoint(Object.Center.X - Object.Width / 2, Object.Center.Y);
				if (Object.Open) {
					this.Rotate3DangleX = ang;
				} else {
					this.Rotate3DangleX = 0;
				}
			}
		}

		public void PlayDropSound() {
			if (this.Object.StringValue("dropsound") != null) {
				this.RoomView.PlaySoundMustFinish (this.Object.StringValue("dropsound"));
			}
		}

		public void PutDown() {
			PutDownAtMinZ(0);
		}
		
		/// <summary>
		/// Settles the object on the nearest surface in front of min_z. Objects over the fetcher
		/// are handed to it instead, and physics-driven views are left alone.
		/// </summary>
		public void PutDownAtMinZ(float min_z) {
			ObjectView thingview = this;
			DHObject thing = Object;
			RoomView rv = RoomView;
			if (thing.OverFetcher) {
				FetcherView.SharedFetcherView.MoveToFetcher(thingview);
				return;
			}
			if (this.B2Body != null) {
				return;
			}
			// Object z never goes past the room's screen edge; on phones the phone offset is taken
			// off that edge first.
			var roomscreenedge = rv.Room.GetScreenEdge();
			if (!DHHouse.isPad() && rv.Room.PhoneOffset != 0) {
				roomscreenedge -= rv.Room.PhoneOffset;
			}
			thingview.superview.BringSubviewToFront(thingview);
			bool gotoplace = true;
			CCPoint place = new CCPoint(thingview.Center.X, thingview.Center.Y + thing.Height / 2); // Frontmost bottom corner of the object
			// Layer ZPosition is 200 times object z (see CreateHoldingGhostViews), so this
			// recovers the view's own z.
			var myz = thingview.Layer.ZPosition / 200;
			// A non-person lowers min_z to 10 below any overlapping visible object whose z lies
			// between min_z and its own z. For example, min_z 0, another object at 40 and own z 60
			// give a min_z of 30. Open objects, ignored objects, objects it holds, and objects
			// held by a dont_drop_in_front or contents_dont_interact holder are skipped.
			if (!thingview.Object.IsType("person")) {
				foreach (DHView v in rv.AllSubViews) {
					if (!v.Hidden && v is ObjectView) {
						var tv = (ObjectView)v;
						if (!tv.Object.IsHeldBy(thingview.Object)) {
							var t = tv.Object;
							var hold = t.BoolValue("dont_drop_in_front") || (t.held && (t.held_by.BoolValue("dont_drop_in_front") || t.held_by.BoolValue("contents_dont_interact")));
							if (thingview != tv && !t.Open && !hold && !t.BoolValue("ignore") && tv.IntersectsWith(thingview)) { // Sometimes try to put things in front of things inside containers...
								if (min_z < tv.Object.Z && tv.Object.Z < myz) {
									Utils.Log("Placing in front of " + tv.Object.Name + " - z = " + tv.Object.Z);
									min_z = tv.Object.Z - 10;
								}
							}
						}
					}
				}
			}
			if (min_z > roomscreenedge) min_z = roomscreenedge;
			// Each pass either accepts a placement or moves the trial point further along Y and
			// tries again; the animator branch leaves gotoplace true, so it runs only once.
			do {
				float placeY = place.Y;
				// Objects without an animator, or flagged put_as_normal, are placed through the
				// surface search; animated objects keep a damped throw velocity instead.
				if (thing.Animator_method == null || thing.BoolValue("put_as_normal")) {
					thingview.UpdateImage();
					NSArray newsurface = rv.Room.FindNearestSurfaceAtPointMinZ(thing, place, min_z);
					bool played_drop_sound = false;
					// Slot 1 of the search result is the surface found, and NSNull means there is
					// none.
					if (!(newsurface[1] is NSNull)) {
						DHObject newholder = thing.PlaceAtMinz(new CCPoint(place.X, place.Y - thing.Height / 2), min_z);
						// Landing on the floor is retried 15 z units further forward.
						if (newholder != null && newholder.BoolValue("floor")) {
							newholder = thing.PlaceAtMinz(new CCPoint(place.X, place.Y - thing.Height / 2), min_z + 15);
						}
						gotoplace = false;
						bool onSomething = false;
						if (newholder != null) {
							// Only placing interactions whose For_type and For_object match this
							// object apply. Each one calls the capitalised Interactions method
							// with (this view, holder view), and a true result accepts the
							// placement and counts as having played the drop sound.
							foreach (var interaction in newholder.Interactions) {
								if (interaction.Placing) {
									bool doPlacingInteraction = true;
									if (interaction.For_type != null) {
										if (!thingview.Object.IsType(interaction.For_type)) {
											doPlacingInteraction = false;
										}
									}
									if (interaction.For_object != null) {
										if (!thingview.Object.Name.IsEqualToString(interaction.For_object)) {
											doPlacingInteraction = false;
										}
									}
									if (doPlacingInteraction) {
										onSomething = true;
										if (thingview.Object != newholder) {
											MethodInfo method = typeof(Interactions).GetMethod(interaction.Action.Substring(0, 1).ToUpper() + interaction.Action.Substring(1));
											gotoplace = gotoplace || (method != null && (bool)method.Invoke(null, new[] { thingview, rv.FindObjectView(newholder) }));
											played_drop_sound = gotoplace;
										}
									}
								}
							}
						}
						// A holder with no matching placing interaction accepts the object as it
						// is.
						if (!onSomething) {
							gotoplace = true;
						}
						// When rejected, the next trial point is just past the surface's far edge,
						// or one unit further along Y if that would not move it forward.
						if (!gotoplace) {
							DHObject surface = (DHObject)newsurface[1];
							CCPoint newTrialPoint = new CCPoint(place.X, surface.GetCenterInRoom().Y + surface.Height / 2 + 1);
							if (newTrialPoint.Y > place.Y) {
								place = newTrialPoint;
							} else {
								place = new CCPoint(place.X, place.Y + 1);
							}
						}
					} else {
						// With no surface, the object is placed at its current X, clamped to the
						// screen edge, 15 z units in front of min_z.
						gotoplace = true;
						if (placeY > roomscreenedge) placeY = roomscreenedge;
						thing.PlaceAtMinz(new CCPoint(thingview.Center.X, placeY - thing.Height / 2), min_z + 15);
					}
					if (gotoplace) {
						if (!thingview.Animating) {
							if (!played_drop_sound) {
								thingview.PlayDropSound();
							}
							thingview.UpdatePosition();
						}
						// Moving a surface invalidates the room's object cache, since other
						// objects may rest on it.
						if (thing.Surface) {
							thing.Room.VoidObjectCache();
						}
					}
				} else {
					// The throw velocity is damped (X halved, Y divided by 1.8) and clamped to
					// ±25. An X of 80 becomes 40, then 25.
					thing.Vector_x = thing.Vector_x / 2;
					thing.Vector_y = thing.Vector_y / 1.8f;
					if ((float)thing.Vector_x > 25) thing.Vector_x = 25;
					if ((float)thing.Vector_x < -25) thing.Vector_x = -25;
					if ((float)thing.Vector_y < -25) thing.Vector_y = -25;
					if ((float)thing.Vector_y > 25) thing.Vector_y = 25;
					thing.NumberValue("minz", -10);
					thing.Center = thingview.Center;
				}
				if (thing.Animator_method != null) {
					Animator.SharedAnimator.Animate(thingview, thing.Animator_method);
				}
			} while (!gotoplace);
			if (thing.Surface) {
				thing.StopMoving();
			}
			thingview.UpdateImage();
			rv.ContentsNeedLayout();
		}
		
		/// <summary>
		/// Animates the view's centre to the object's centre over 0.3 s while still allowing
		/// touches; both must be in the same coordinate space, that of the parent view.
		/// </summary>
		public void UpdatePosition() {
			ObjectView thingview = this;
			ObjectView.Animate(0.3, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				thingview.Center = Object.Center;
			});
		}
		
		public void Reset(float f) {
			Reset();
		}
		/// <summary>
		/// RoomView is captured before removal because the property returns null once the view is
		/// detached. The room relayout creates a fresh view for the reset object, which then fades
		/// in over one second.
		/// </summary>
		public void Reset() {
			Object.Reset();
			RoomView rv = RoomView;
			RemoveFromSuperview();
			if (rv == null) return;
			rv.LayoutContents();
			ObjectView newView = rv.FindObjectView(Object);
			if (newView != null) {
				newView.Alpha = 0;
				ObjectView.Animate(1, 0, UIViewAnimationOption.AllowUserInteraction, () => {
					newView.Alpha = 1;
				});
			}
		}
		
		/// <summary>
		/// The float argument is ignored, as it is in Reset(float).
		/// </summary>
		public void Destroy(float f) {
			Destroy();
		}
		
		/// <summary>
		/// Releases the finger and stops animations before destroying the object, so no callback
		/// acts on a destroyed object.
		/// </summary>
		public void Destroy()
		{
			DHHouse.Controller.FingerRemovedFor(this);
			Animator.SharedAnimator.StopAnimating(this);
			this.UserInteractionEnabled = false;
			Object.Destroy();
			RemoveFromSuperview();
		}

		/// <summary>
		/// Chooses the image for the current pose. A fetcher person outside a wheelchair uses the
		/// base "image". Other fetcher objects try states "&lt;position&gt;_fetcher" and then
		/// "fetcher". Everything else uses the object's current image file, which is also written
		/// back to the object.
		/// </summary>
		public void UpdateImage() {
			string mainimage;
			string overlayimage;
			bool fetcher = false;
			if (ForFetcher && Object.IsType("person") && Object.GetHolderOfType("wheelchair") == null) {
				mainimage = Object.StringValue("image");
				overlayimage = null;
				fetcher = true;
			} else {
				string i = null;
				if (ForFetcher) {
					NSDictionary states = Object.ObjectValue("states") as NSDictionary;
					if (states != null) {
						i = states[Object.Position_state + "_fetcher"].ToString();
						if (i == null) {
							i = states["fetcher"].ToString();
						}
					}
				}
				if (i == null) {
					mainimage = Object.CurrentImageFile();
					Object.UpdateImage(mainimage);
				} else {
					fetcher = true;
					mainimage = i;
				}
			}
			overlayimage = Object.CurrentOverlayImageFile();
			// Without a main image the view keeps whatever it already shows.
			if (mainimage == null) return;
			// Nothing is redrawn when the main image is unchanged and the overlay is either the
			// same or null.
			if (mainimage.IsEqualToString(CurrentImage)) {
				if (overlayimage == null || overlayimage.IsEqualToString(CurrentOverlayImage)) {
					return;  // this is already the current image, so no need to do anything
				}
			}
			// Sync handlers are notified before the new image is recorded.
			MPCHandler.ViewChanged(this);
			CurrentImage = mainimage.Copy();
			CurrentOverlayImage = overlayimage.Copy();
			TransparencyData = null;
			// Room views are sized to the object. Fetcher images are sized to the image's own
			// pixel size, with a 1x1 fallback when the image has no width, so bounds are never
			// empty.
			if (!fetcher) {
				Bounds = CGRect.Make( 0, 0, Object.Width, Object.Height );
			} else {
				var csize = DHHouse.imageSize(CurrentImage);
				Bounds = CGRect.Make( 0, 0, csize.Width, csize.Height );
				if (csize.Width == 0) {
					Bounds = CGRect.Make(0, 0, 1, 1);
				}
			}
			SetNeedsDisplay ();
			// A new pose moves a person's hands and head, so each single held object is recentred
			// on its part rect for that pose, and object and view centres are kept equal. A
			// necklace hangs from the top of its rect, while other items are centred and raised by
			// holdoffsety.
			if (Object.IsType("person") && Object.Holding != null) {
				foreach (string part in Object.Holding.Keys) {
					var obs = Object.GetObjectsOn(part);
					if (obs != null) {
						if (obs is DHObject) {
							ObjectView objview = FindObjectView((DHObject)obs);
							if (objview != null) {
								var rect = Object.GetRectForFetcher(part, fetcher).CGRectValue();
								if (part.IsEqualToString("necklace")) {
									objview.Center = new CCPoint(CGRect.GetMidX(rect), CGRect.GetMinY(rect) + objview.Object.Height / 2);
								} else {
									objview.Center = new CCPoint(CGRect.GetMidX(rect), CGRect.GetMidY(rect) - (float)objview.Object.NumberValue("holdoffsety"));
								}
								objview.Object.Center = objview.Center;
								// hold_callback names a Holders method: a value "spin" would call
								// Holders.Spin(view).
								var callback = objview.Object.StringValue("hold_callback");
								if (callback != null) {
									var method = typeof(Holders).GetMethod(callback.Substring(0, 1).ToUpper() + callback.Substring(1));
									if (method != null) {
										method.Invoke(null, new[] {objview});
									}
								}
							}
						} else {
							// Lists of objects on a part are not repositioned; only their
							// callbacks run.
							foreach (DHObject co in (NSArray)obs) {
								var callback = co.StringValue("hold_callback");
								ObjectView objview = FindObjectView(co);
								if (objview != null && callback != null) {
									var method = typeof(Holders).GetMethod(callback.Substring(0, 1).ToUpper() + callback.Substring(1));
									if (method != null) {
										method.Invoke(null, new[] {objview});
									}
								}
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The room cache is cleared first, while RoomView can still be found through the
		/// superviews.
		/// </summary>
		public override void RemoveFromSuperview() {
			if (RoomView != null) {
				RoomView.ClearObjectViewCache();
			}
			ForFetcher = false;
			// When this is a ghost, its hidden original goes too, and any ghost the view still
			// links to is unlinked.
			if (GhostOf != null) {
				GhostOf.UserInteractionEnabled = false;
				GhostOf.RemoveFromSuperview();
				if (Ghost != null) {
					Ghost.GhostOf = null;
				}
			}
			Ghost = null;
			base.RemoveFromSuperview();
		}
		
		public override void AddSubview(DHView view) {
			if (view is ObjectView) {
				RoomView?.ClearObjectViewCache();
			}
			base.AddSubview(view);
			// Reassigning Center to itself passes the current value through the Center setter
			// again after reparenting.
			view.Center = view.Center;
		}
		
		/// <summary>
		/// Points the sprite's camera from fixed constants, moved sideways by the sine of
		/// Rotate3DangleX and by the view's X offset scaled by its world scale, with the eye depth
		/// following the cosine.
		/// </summary>
		public void Update3D(float f) {
			CCPoint view3dpos = new CCPoint(1280, 844);
			var angle = (double)Rotate3DangleX / 180 * Math.PI;
			Sprite.Camera.CenterInWorldspace = new CCPoint3(view3dpos.X + (float)(view3dpos.X * Math.Sin(angle)) - (Center.X - 512) * this.AffineWorldTransform.ScaleX, view3dpos.Y, (float)(1461 * Math.Cos(angle)));
			Sprite.Camera.TargetInWorldspace = new CCPoint3(view3dpos.X - (Center.X - 512) * this.AffineWorldTransform.ScaleX, view3dpos.Y, 0);
		}

		public override void DrawRect (CGRect rect)
		{
			// Records the draw time and takes the current sync value, so HasObjectChanged is false
			// right after a draw.
			DHHouse.SharedDHHouse().LastDrawTime = new NSDate(DateTime.Now);
			ObjectSyncVal = Object.ObjectSyncVal;
			if (Sprite != null) {
				Sprite.RemoveFromParent(true);
			}
			bool fetcher = ForFetcher;
			// Anything held by a wheelchair draws its full room pose even inside the fetcher.
			if (Object.held && Object.held_by.IsType("wheelchair")) {
				fetcher = false;
			}
			DHImage image = null;
			if (Object.ImageFile != null) {
				image = DHHouse.initImage(CurrentImage);
				if (Object.IsType("person")) {
					// A person's garments are those worn plus those being tried on (room views
					// only), so a trial garment shows before it is committed. TryWearing entries
					// overwrite worn ones of the same type.
					NSDictionary clothing = Object.Wearing.Copy();
					Clothing = null;
					var worn = new List<CCSprite>();
					if (!fetcher) {
						clothing.AddEntriesFromDictionary(TryWearing);
					}
					
					if (clothing != null) {
						foreach(string type in clothing.Keys) {
							DHObject c = clothing.ObjectForKey(type) as DHObject;
							if (c != null) {
								var clothes = c.ObjectValue("clothes") as NSDictionary;
								var states = (clothes.ObjectForKey("states")) as NSDictionary;
								// Each garment picks an image for the person's position state.
								// When it has none and the person lies "onback" in the room, the
								// garment is left out. Otherwise it falls back to "default", and
								// {type} is replaced by PersonType, so "shirt-{type}" with type
								// "child" becomes "shirt-child".
								string clothing_image = states.ObjectForKey(Object.Position_state).ToString();
								if (clothing_image == null && Object.Position_state.IsEqualToString("onback") && !fetcher) {
									Clothing = null;
								} else {
									if (clothing_image == null || fetcher) {
										clothing_image = states.ObjectForKey("default").ToString();
									}
									clothing_image = clothing_image.Replace("{type}", Object.PersonType);
									DHImage clothing_dhimage = DHHouse.initImage(clothing_image); // Get the (possibly cached) image first.
									Clothing = clothing_dhimage.CGImage;
									Clothing.Position = new CCPoint(0.5f + Clothing.ContentSize.Width / 2, 0.5f + Clothing.ContentSize.Height / 2);
									worn.Add(Clothing);
								}
							}
						}
					}
					var personSprite = DHImage.FetchSprite(CurrentImage);
					// The body and its garments are flattened into one render texture the size of
					// the body, with garments drawn over the body in dictionary order. A body
					// image with no width logs "!" and leaves no sprite.
					if (personSprite.ContentSize.Width > 0) {
						var rt = new CCRenderTexture(new CCSize(personSprite.ContentSize.Width, personSprite.ContentSize.Height), new CCSize(personSprite.ContentSize.Width, personSprite.ContentSize.Height), CCSurfaceFormat.Color);
						rt.BeginWithClear(0, 0, 0, 0);
						personSprite.Position = new CCPoint(0.5f + personSprite.ContentSize.Width / 2, 0.5f + personSprite.ContentSize.Height / 2);
						personSprite.Visit();
						// Each type worn is drawn over the body.
						foreach (var piece in worn) {
							piece.Visit();
						}
						rt.End();
						rt.ForceRender();
						rt.Sprite.Texture.IsAntialiased = true;
						Sprite = new CCSprite3D(rt.Sprite.Texture);
						Sprite.AnchorPoint = new CCPoint(0.5f, 0.5f);
						Sprite.FlipY = true;
						AddChild(Sprite);
						Sprite.ZOrder = -1;
					} else {
						Utils.Log("!");
					}
				} else {
					Sprite = new CCSprite3D(CurrentImage);
					Sprite.FlipY = true;
					if (Object.door) {
						AddChild(Sprite);
					} else {
						AddChild(Sprite);
					}
					Sprite.AnchorPoint = new CCPoint(0.5f, 0.5f);
					if (Object.BoolValue("nofilter")) {
						Layer.Alias = true;
					}
					Sprite.ZOrder = -1;
				}
			}
			
			// Frame-animated objects drop the sprite and use layers instead: the base image plus
			// one hidden layer per frame, all with the view's bounds.
			if (!(Object.ObjectValue("frames") is NSNull)) {
				if (this.Sprite != null) {
					Sprite.RemoveFromParent(true);
					Sprite = null;
				}
				DHLayer sublayer = new DHLayer();
				sublayer.Contents = image.CGImage;
				sublayer.Bounds = Bounds;
				Layer.AddSublayer(sublayer);
				if (Object.BoolValue("nofilter")) {
					sublayer.Alias = true;
				}
				foreach(var frame in (NSArray)Object.ObjectValue("frames")) {
					DHImage sublayerimage = DHHouse.initImage(frame.ToString());
					var nextimage = new DHLayer();
					nextimage.Contents = sublayerimage.CGImage;
					nextimage.Bounds = Bounds;
					if (Object.BoolValue("nofilter")) {
						nextimage.Alias = true;
					}
					nextimage.Hidden = true;
					Layer.AddSublayer(nextimage);
				}
			}
			
			var mask = Object.StringValue("mask");
			if (mask != null) {
				var layer = new DHLayer();
				var maskimage = DHHouse.initImage(mask);
				if (maskimage != null  && maskimage.Size.Width > 0) {
					layer.Frame = CGRect.Make(0, 0, maskimage.Size.Width, maskimage.Size.Height);
					layer.Contents = maskimage.CGImage;
					Layer.Mask = layer;
				}
			}

			// Re-applies the stored open position so a partly opened sliding object keeps its
			// width after a redraw.
			if (Object.StringValue("fixed_side") != null && Object.NumberValue("open_at_x") != 0) {
				SetFixedSideFrame(new CCPoint((float)Object.NumberValue("open_at_x"), (float)Object.NumberValue("open_at_y")));
			}
			if (CurrentOverlayImage != null) {
				if (Overlaysprite != null) {
					Overlaysprite.RemoveFromParent(true);
				}
				Overlaysprite = DHImage.FetchSprite(CurrentOverlayImage);
				Overlaysprite.FlipY = true;
				AddChild(Overlaysprite);
				// The overlay is kept above the body sprite (ZOrder -1) and any other children.
				Overlaysprite.ZOrder = 200000;
			}
			if (Drawn_once) { 
				// we don't want sounds/videos/transforms to activate more than once
				this.Alpha = this.Alpha;
				return;
			}
			
			// A view nested inside a fetcher view counts as a fetcher view for the work below.
			bool forfetcher = ForFetcher;
			if (!forfetcher) {
				for(DHView p = superview; p is ObjectView; p = p.superview) {
					if (((ObjectView)p).ForFetcher) {
						forfetcher = true;
					}
				}
			}
			// Builds a child view for every object on each holding part; in the fetcher, objects
			// fixed_to_room are left out. Child views use this view's uuid suffix, so copies of
			// copies stay distinct.
			if (Object.Holding != null) {
				var keys = Object.Holding.Keys;
				foreach (string part in keys) {
					var obs = Object.GetObjectsOn(part);
					if (obs != null) {
						if (obs is DHObject) {
							if (forfetcher && ((DHObject)obs).BoolValue("fixed_to_room")) {

							} else {
								ObjectView holdingview = new ObjectView((DHObject)obs, forfetcher, GetUuidSuffix());
								AddSubview(holdingview);
								holdingview.Layer.ZPosition = 0;

								// Necklaces hang from the part's top and seats keep the object's
								// own centre; other parts centre the item and raise it by
								// holdoffsety.
								CGRect partRect = Object.GetRectForFetcher(part, fetcher)?.CGRectValue();
								if (partRect != null) {
									if (part.IsEqualToString("necklace")) {
										holdingview.Center = new CCPoint(CGRect.GetMidX(partRect), CGRect.GetMinY(partRect) + holdingview.Object.Height / 2);
									} else if (part.IsEqualToString("seat")) {
										holdingview.Center = holdingview.Object.Center;
									} else {
										holdingview.Center = new CCPoint(CGRect.GetMidX(partRect), CGRect.GetMidY(partRect) - (float)holdingview.Object.NumberValue("holdoffsety"));
									}
									// A seated object takes the seat's seatangle (radians,
									// converted to degrees); a baby sits at layer z 100 and
									// anything else at 1.
									if (part.IsEqualToString("seat")) {
										holdingview.SetIdentityTransform();
										holdingview.Rotation = (float)(Object.NumberValue("seatangle") * 180 / Math.PI);
										if (holdingview.Object.Name.IsEqualToString("baby")) {
											holdingview.Layer.ZPosition = 100;
										} else {
											holdingview.Layer.ZPosition = 1;
										}
									}
								}
								// An object being dragged stays hidden here, because its dragged
								// view is shown elsewhere.
								if (((DHObject)obs).Moving) {
									holdingview.Hidden = true;
								}
								// The child is drawn at once, so its own held objects are built
								// recursively.
								holdingview.DrawRect(new CGRect(0,0,0,0));
								holdingview.AnimationsDisabled = AnimationsDisabled;
							}
						} else {
							foreach (DHObject co in (NSArray)obs) {
								if (forfetcher && co.BoolValue("fixed_to_room")) {

								} else {
									var holdingview = new ObjectView(co, ForFetcher, GetUuidSuffix());
									AddSubview(holdingview);
									holdingview.DrawRect(new CGRect(0, 0, 0, 0));
									holdingview.Layer.ZPosition = 0;
									// A NaN centre is reset to the origin and logged, so one bad
									// object cannot poison the layout.
									if (float.IsNaN(holdingview.Object.Center.X)) {
										holdingview.Object.Center = new CCPoint(0, 0);
										Utils.Log("NAN ERROR: "  + co.Name);
									}
									holdingview.Center = holdingview.Object.Center;
									holdingview.AnimationsDisabled = AnimationsDisabled;
								}
							}
							// For a list part, the part name itself names a Holders method called
							// with this view; any exception from the lookup or the call is
							// swallowed.
							var callback = part + "";
							try {
								var method = typeof(Holders).GetMethod(callback.Substring(0, 1).ToUpper() + callback.Substring(1));
								if (method != null) {
									method.Invoke(null, new[] { this });
								}
							} catch { }
						}
					}
				}
			}
			
			// Animators and hand ghosts are only set up for views that are not in the fetcher.
			if (!ForFetcher && !forfetcher && !AnimationsDisabled) {
				initialiseAnimators();
			}
			this.Alpha = this.Alpha;
			if (!ForFetcher && !forfetcher && !Object.Moving) {
				CreateHoldingGhostViews();
			}
			Drawn_once = true;
		}

		/// <summary>
		/// Runs over every descendant view. Each view's animation_name action runs once, with
		/// failures reported to the crash tracker on Lollipop or later SDKs. The Animator_method
		/// and every Always interaction are restarted on each call.
		/// </summary>
		public void initialiseAnimators() {
			foreach (DHView v in AllSubViews) {
				if (v is ObjectView) {
					ObjectView o = (ObjectView)v;
					if (!o.Anims_initialised) {
						if (o.Object.animation_name != null) {
							var action = Animations.GetAction(o.Object.animation_name);
							try {
								if (action != null) {
									action(o);
								}
							} catch (Exception e) {
								var l = new Dictionary<string, string >();
								l.Add("action", o.Object.animation_name);
								if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop) {
									Microsoft.AppCenter.Crashes.Crashes.TrackError(e, l);
								}
							}
						}
						o.Anims_initialised = true;
					}
					if (o.Object.Animator_method != null) {
						Animator.SharedAnimator.Animate(o, o.Object.Animator_method);
					}
					foreach (var interaction in o.Object.Interactions) {
						if (interaction.Always) {
							Animator.SharedAnimator.AnimateInteraction(o, interaction);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Null or unchanged names are ignored. Otherwise the cached players are dropped, so the
		/// next PlaySound loads the new file.
		/// </summary>
		public void ChangeSound(string soundname) {
			if (soundname == null) {
				return;
			}
			if (soundname.IsEqualToString(SoundFile)) {
				return;
			}
			Object.ChangeSound (soundname);
			sound = null;
			finishingSound = null;
			SoundFile = soundname.Copy ();
		}

		/// <summary>
		/// Players are loaded lazily, and "silence" plays nothing. sound_must_finish objects get a
		/// single-voice player that is only restarted once idle; others get a ten-voice player that
		/// starts a new voice on every call.
		/// </summary>
		public FISound PlaySound() {
			if (sound == null && finishingSound == null) {
				if (SoundFile == null) {
					return null;
				}
				if (SoundFile.Equals("silence")) {
					return null;
				}
				if (!Object.BoolValue("sound_must_finish")) {
					finishingSound = null;
					sound = FISound.LoadSoundNamedMaxPolyphony (SoundFile, 10);
				} else {
					sound = null;
					finishingSound = FISound.LoadSoundNamedMaxPolyphony (SoundFile, 1);
				}
			}
			if (finishingSound != null) {
				if (!finishingSound.IsPlaying) {
					finishingSound.Play();
				}
				return finishingSound;
			} else {
				sound.Play ();
				return sound;
			}
		}
		
		public void StopSound() {
			if (finishingSound != null) finishingSound.Stop();
			if (sound != null) sound.Stop();
		}

		/// <summary>
		/// Only a must-finish sound reports playing; a polyphonic sound reads as not playing here.
		/// </summary>
		public bool SoundPlaying {
			get {
				if (sound == null && finishingSound == null) {
					return false;
				}
				if (finishingSound != null) {
					return finishingSound.IsPlaying;
				} else {
					return false;
				}
			}
		}
		
		public bool HasObjectChanged() {
			return !(ObjectSyncVal == Object.ObjectSyncVal);
		}
		
		/// <summary>
		/// The same file with a live player just resumes. A new file releases the old player and
		/// loops forever (-1 loops) with rate control enabled.
		/// </summary>
		public AVAudioPlayer PlayBackgroundSound(string file) {
			if (file == null) {
				return null;
			}
			if (BackgroundSound != null && file.IsEqualToString(BackgroundSoundFile)) {
				BackgroundSound.Play();
				return BackgroundSound;
			}
			BackgroundSound?.Release();
			BackgroundSoundFile = file;
			AVAudioPlayer sound = new AVAudioPlayer();
			sound.LoadFile(file);
			sound.NumberOfLoops = -1;
			sound.EnableRate = true;
			if (sound != null)
				sound.Play();
			BackgroundSound = sound;
			return BackgroundSound;
		}
		
		public void StopBackgroundSound() {
			if (BackgroundSound != null) {
				BackgroundSound.Stop();
			}
		}
		
		public void ToggleVideo()
		{
		}
		
		/// <summary>
		/// Depth-first search: each child is checked before its own subtree, and the first match
		/// wins; null means the object has no view below this one.
		/// </summary>
		public ObjectView FindObjectView(DHObject ob)
		{
			foreach(DHView v in this.Subviews) {
				if (v is ObjectView) {
					if (((ObjectView)v).Object == ob) {
						return (ObjectView)v;
					}
					var ov = ((ObjectView)v).FindObjectView(ob);
					if (ov != null) {
						return ov;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Makes this view's object hold thingview's object on the given part and reparents the
		/// view under this one. The centre is converted into this view's coordinates first, so the
		/// item does not jump.
		/// </summary>
		public void Hold(ObjectView thingview, String part) {
			MethodInfo method = null;
			thingview.Center = ConvertPointFromView(thingview.Center, thingview.superview);
			// Reparent everything it has in its hands
			if (thingview.Object.Holding != null) {
				foreach (string handpart in thingview.Object.Holding.Keys) {
					var obs = thingview.Object.Holding.ObjectForKey(handpart);
					NSArray obsarray = new NSArray();
					if (obs is DHObject) {
						obsarray.Add((DHObject)obs);
					} else if (obs is NSArray) {
						obsarray = ((NSArray)obs).Copy();
					}
					foreach (DHObject hugging in obsarray) {
						if (hugging.Moving) {
							thingview.Object.DropFrom(hugging, handpart);
							thingview.Object.HoldOn(hugging, handpart);
							hugging.StopMoving();
							ObjectView huggingview = thingview.FindObjectView(hugging);
							if (huggingview.Hidden) {
								ObjectView realview = thingview.RoomView.FindObjectView(hugging);
								if (realview.Ghost != null) {
									realview.Ghost.GhostOf = null;
									realview.Ghost.RemoveFromSuperview();
									realview.Ghost = null;
								}
							}
							huggingview.Center = hugging.Center;
							if (huggingview.Ghost != null) {
								huggingview.Ghost.GhostOf = null;
								huggingview.Ghost.RemoveFromSuperview();
								huggingview.Ghost = null;
							}
							huggingview.Hidden = false;
							huggingview.UserInteractionEnabled = true;
						}
					}
				}
			}
			// An occupied part is emptied first. A dragged occupant is only detached, keeping its
			// pose, while a resting one loses its ghost, has its ghosted children moved back, and
			// is dropped beside this object.
			if (Object.HasPart(part) && Object.GetObjectOn(part) != null) { // Something's already there, drop it!
				ObjectView currentholder = FindObjectView(Object.GetObjectOn(part));
				if (currentholder.Object.Moving) {
					// Already moving! Leave it be.
					string state = currentholder.Object.Position_state.Copy();
					currentholder.Object.held_by.Drop(currentholder.Object);
					currentholder.Object.Position_state = state;
				} else {
					if (currentholder.Ghost != null) {
						currentholder.Ghost.GhostOf = null;
						currentholder.Ghost.RemoveFromSuperview();
						currentholder.Ghost = null;
						currentholder.Center = currentholder.Object.Center;
						currentholder.UserInteractionEnabled = true;
						currentholder.Hidden = false;
					}
					// The occupant's centre is moved into room coordinates before Drop reparents
					// it into the room.
					currentholder.Center = ConvertPointToView(currentholder.Center, RoomView);
					foreach (DHView subview in currentholder.Subviews) {
						if (subview is ObjectView) {
							ObjectView cv = (ObjectView)subview;
							if (cv.Ghost != null && !cv.Object.Moving) {
								ObjectView subviewghost = cv.Ghost;
								subviewghost.RemoveUuidSuffix();
								cv.Ghost = null;
								subviewghost.Center = subviewghost.superview.ConvertPointToView(subviewghost.Center, currentholder);
								cv.RemoveFromSuperview();
								currentholder.AddSubview(subviewghost);
								subviewghost.GhostOf = null;
							}
						}
					}
					Drop(currentholder);
					if (part.IsEqualToString("seat")) {
						// A displaced sitter moves 60 units left or right according to the seat
						// side, 30 z units forward, with its pose and velocity cleared.
						currentholder.Object.PlaceAtMinz(new CCPoint(currentholder.Center.X + (Object.StringValue("seat").IsEqualToString("left") ? -60 : 60), Center.Y), currentholder.Object.Z + 30);
						currentholder.Object.Position_state = "";
						currentholder.Object.Drop_position_state = "";
						currentholder.Object.Vector_x = 0;
						currentholder.Object.Vector_y = 0;
					} else {
						currentholder.Object.PlaceAtMinz(new CCPoint(currentholder.Center.X, currentholder.Center.Y), Object.Z);
					}
					currentholder.UpdatePosition();
				}
			}
			// The holding is registered before reparenting, so UpdateImage already sees the held
			// state.
			Object.HoldOn(thingview.Object, part);
			thingview.Layer.ZPosition = 0;
			AddSubview(thingview);
			thingview.UpdateImage();
			// A known part centres the item on the part rect; for a part this object lacks, the
			// item keeps its place and the Holders method named after the part is called with the
			// holder.
			if (Object.HasPart(part)) {
				CGRect rect = Object.GetRectFor(part).CGRectValue(); 
				if (part.IsEqualToString("necklace")) {
					thingview.Object.Center = new CCPoint(CGRect.GetMidX(rect), CGRect.GetMinY(rect) + thingview.Object.Height / 2);
				} else {
					thingview.Object.Center = new CCPoint(CGRect.GetMidX(rect), CGRect.GetMidY(rect) - (float)thingview.Object.NumberValue("holdoffsety"));;
				}
			} else {
				thingview.Object.Center = thingview.Center;
				method = typeof(Holders).GetMethod(part.Substring(0, 1).ToUpper() + part.Substring(1));
				if (method != null) {
					method.Invoke(null, new[] { this });
				}
			}
			// When this holder is itself held by something with ghost_holding_z, the hand ghosts
			// are rebuilt and the new ghost grows from 1.2 scale into place. Seats skip
			// UpdatePosition because Sit positions them itself.
			if (Object.held && Object.held_by.NumberValue("ghost_holding_z") != 0 && !Object.Moving) {
				CreateHoldingGhostViews();
				if (thingview.Ghost != null) {
					thingview.Ghost.Scale = 1.2f;
					ObjectView.Animate(0.3, () => {
						thingview.Ghost.Center = thingview.superview.ConvertPointToView(thingview.Object.Center, thingview.Ghost.superview);
						thingview.Ghost.Scale = thingview.Scale;
					});
				}
			} else {
				if (!part.IsEqualToString("seat")) {
					thingview.UpdatePosition();
				}
			}
			var callback = thingview.Object.StringValue("hold_callback");
			if (callback != null) {
				method = typeof(Holders).GetMethod(callback.Substring(0, 1).ToUpper() + callback.Substring(1));
				if (method != null) {
					method.Invoke(null, new[] { thingview });
				}
			}
			FetcherView.SharedFetcherView.UpdatePerson(Object);
		}
		
		/// <summary>
		/// Fetcher children become room views, since the dragged item leaves the fetcher.
		/// </summary>
		public void StartMoving() {
			MethodInfo method = null;
			if (ForFetcher) {
				foreach (DHView v in AllSubViews) {
					if (v is ObjectView) {
						((ObjectView)v).ForFetcher = false;
					}
				}
			}
			// A held item is lifted into the RoomView at the same screen point. Where it was held
			// is read before Drop, then the part's Holders method runs on the old holder and the
			// item's hold_callback runs on it. For a wheelchair, the item itself is the person to
			// refresh.
			if (Object.held) {
				CCPoint cp = this.Center;
				DHView p = superview;
				
				this.RoomView.AddSubview(this);
				this.Center = p.ConvertPointToView(cp, superview);
				this.Layer.ZPosition = 200000 * 2;
				DHObject held_by = Object.held_by;
				string where = Object.held_by.WhereHolding(Object);
				Object.held_by.Drop(Object);
				if (p is ObjectView) {
					method = typeof(Holders).GetMethod(where.Substring(0, 1).ToUpper() + where.Substring(1));
					if (method != null) {
						method.Invoke(null, new[] { p });
					}
				}
				var callback = Object.StringValue("hold_callback");
				if (callback != null) {
					method = typeof(Holders).GetMethod(callback.Substring(0, 1).ToUpper() + callback.Substring(1));
					if (method != null) {
						method.Invoke(null, new[] { this });
					}
				}
				if (held_by.IsType("wheelchair")) {
					held_by = Object;
				}
				held_by.Updated();
				FetcherView.SharedFetcherView.UpdatePerson(held_by);
				UpdateImage();
			}
			// Dragged items sit at layer z 200000; the 400000 set above only survives for
			// dont_drop items.
			Object.StartMoving();
			if (!Object.BoolValue("dont_drop")) {
				Layer.ZPosition = 200000;
			}
		}

		/// <summary>
		/// Performs only the visual part of StartMoving: it reparents and raises the view and
		/// refreshes the fetcher, but does not call Drop, run callbacks or call Object.StartMoving.
		/// </summary>
		void StartMovingLocalDrag() {
			if (ForFetcher) {
				foreach (DHView v in AllSubViews) {
					if (v is ObjectView) {
						((ObjectView)v).ForFetcher = false;
					}
				}
			}
			if (Object.held) {
				CCPoint cp = this.Center;
				DHView p = superview;

				this.RoomView.AddSubview(this);
				this.Center = p.ConvertPointToView(cp, superview);
				this.Layer.ZPosition = 200000 * 2;
				DHObject held_by = Object.held_by;
				if (held_by.IsType("wheelchair")) {
					held_by = Object;
				}
				FetcherView.SharedFetcherView.UpdatePerson(held_by);
			}
			if (!Object.BoolValue("dont_drop")) {
				Layer.ZPosition = 200000;
			}
		}
		
		/// <summary>
		/// The part is read before DropFrom clears it. Dragged items held by the dropped thing are
		/// re-attached as in Hold, and their uuid suffix is removed.
		/// </summary>
		public void Drop(ObjectView thingview) {
			string where = Object.WhereHolding(thingview.Object);
			Utils.Log("drop from " + where);
			if (thingview.Object.Holding != null) {
				var keys = thingview.Object.Holding.Keys;
				foreach (string handpart in keys) {
					var obs = thingview.Object.Holding.ObjectForKey(handpart);
					NSArray obsarray = new NSArray();
					if (obs is DHObject) {
						obsarray.Add((DHObject)obs);
					} else if (obs is NSArray) {
						obsarray = ((NSArray)obs).Copy();
					}
					foreach (DHObject hugging in obsarray) {
						if (hugging.Moving) {
							thingview.Object.DropFrom(hugging, handpart);
							thingview.Object.HoldOn(hugging, handpart);
							hugging.StopMoving();
							ObjectView huggingview = thingview.FindObjectView(hugging);
							huggingview.RemoveUuidSuffix();
							if (huggingview.Hidden) {
								ObjectView realview = thingview.RoomView.FindObjectView(hugging);
								if (realview.Ghost != null) {
									realview.Ghost.GhostOf = null;
									realview.Ghost.RemoveFromSuperview();
									realview.Ghost = null;
								}
							}
							huggingview.Center = hugging.Center;
							if (huggingview.Ghost != null) {
								huggingview.Ghost.GhostOf = null;
								huggingview.Ghost.RemoveFromSuperview();
								huggingview.Ghost = null;
							}
							huggingview.Hidden = false;
							huggingview.UserInteractionEnabled = true;
						}
					}
				}
			}
			// The object centre is converted to room coordinates from the old parent before
			// reparenting; physics views snap their view centre to it.
			thingview.Object.Center = thingview.RoomView.ConvertPointFromView(thingview.Center, thingview.superview);
			if (thingview.B2Body != null) {
				thingview.Center = thingview.Object.Center;
			}
			RoomView?.AddSubview(thingview);
			// The holder's transform is discarded, and a stored object scale is re-applied.
			thingview.SetIdentityTransform();
			if (thingview.Object.NumberValue("scale") != 0) {
				float s = (float)thingview.Object.NumberValue("scale");
				thingview.Scale = s;
			}
			Object.DropFrom(thingview.Object, where);
			thingview.UpdateImage();
			if (where != null) {
				MethodInfo method = typeof(Holders).GetMethod(where.Substring(0, 1).ToUpper() + where.Substring(1));
				if (method != null) {
					method.Invoke(null, new[] { this });
				}
			}
			FetcherView.SharedFetcherView.UpdatePerson(Object);
		}
		
		/// <summary>
		/// Stores the garment under its clothes type, so only one trial garment per type shows, and
		/// fades the real garment to 0.2 while the person draws it.
		/// </summary>
		public void TryOn(ObjectView thingview) {
			if (thingview == null) {
				return;
			}

			var clothes = thingview.Object.ObjectValue("clothes") as NSDictionary;
			TryWearing.SetObjectForKey(thingview.Object, clothes.ObjectForKey("type").ToString());
			SetNeedsDisplay();
			MPCHandler.ViewChanged(this);
			ObjectView.Animate(0.3, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				thingview.Alpha = 0.2f;
			});
		}
		
		public void StopTryingOn(ObjectView thingview) {
			if (thingview == null) {
				return;
			}
			
			var clothes = thingview.Object.ObjectValue("clothes") as NSDictionary;
			TryWearing.Remove(clothes.ObjectForKey("type").ToString());
			SetNeedsDisplay();
			MPCHandler.ViewChanged(this);
			ObjectView.Animate(0.3, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				thingview.Alpha = 1;
			});
		}
		
		/// <summary>
		/// Any trial garment is cleared. The garment it replaces, if any, is put at the person's
		/// room position 25 z units forward, capped at the screen edge, with its drop sound. The
		/// worn garment's view is reported deleted and removed.
		/// </summary>
		public void Wear(ObjectView thingview) {
			TryWearing.RemoveAllObjects();
			DHObject droppedon = Object.Wear(thingview.Object);
			if (droppedon != null) {
				droppedon.Center = this.superview.ConvertPointToView(this.Center, RoomView);
				droppedon.Z = this.Object.Z + 25;
				float screenedge = RoomView.Room.GetScreenEdge();
				if (droppedon.Z > screenedge) {
					droppedon.Z = screenedge;
				}
				if (droppedon.StringValue("dropsound") != null) {
					RoomView.PlaySoundMustFinish(droppedon.StringValue("dropsound"));
				}
				RoomView.SetNeedsLayout();
			}
			Object.Updated();
			SetNeedsDisplay();
			MPCHandler.ViewChanged(this);
			MPCHandler.ViewDeleted(thingview);
			thingview.RemoveFromSuperview();
		}
		
		public void Takeoff(DHObject thing) {
			Object.Takeoff(thing);
			RoomView.SetNeedsLayout();
		}

		/// <summary>
		/// Fetcher views are never transparent. Point and size are scaled down by 4, so Width 103
		/// gives round(25.75) = 26 cells and x 50 falls in cell 12; points past the grid count as
		/// transparent.
		/// </summary>
		public bool IsTransparentAtXAndY(int xx, int yy) {
			if (ForFetcher) {
				return false;
			}
			uint width = (uint) Object.Width;
			uint height = (uint) Object.Height;
			xx /= 4;
			yy /= 4;
			width = (uint) Math.Round((float)width / 4);
			height = (uint) Math.Round((float)height / 4);
			if (xx >= width || yy >= height) {
				return true;
			}
			// The map is built on first use by sampling the top-left pixel of each 4x4 block, with
			// alpha above 128 counting as opaque. A missing image returns opaque without caching,
			// so the next call tries again.
			if (TransparencyData == null) {
				DHImage im = DHImage.ImageNamed(CurrentImage);
				if (im == null) {
					return false;
				}
				var image = DHImage.FetchSprite(CurrentImage);
				if (image.ContentSize.Width == 0) {
					return false;
				}
				if (image.Texture.XNATexture == null)
				{
					return false;
				}
				Microsoft.Xna.Framework.Color[] pixelData = new Microsoft.Xna.Framework.Color[image.Texture.PixelsHigh * image.Texture.PixelsWide];
				
				TransparencyData = new bool[width*height];
				image.Texture.XNATexture.GetData(pixelData);
				
				int yLow = 0;
				// Both texture size and cell grid bound the loops; cells beyond the texture stay
				// unflagged and read as transparent.
				for (uint y = 0; yLow < image.Texture.PixelsHigh && y < height; y++, yLow += 4) {
					int xLow = 0;
					for (uint x = 0; xLow < image.Texture.PixelsWide && x < width; x++, xLow += 4) {
						Microsoft.Xna.Framework.Color c = pixelData[(yLow * image.Texture.PixelsWide + xLow)];
						if (c.A > 128) {
							TransparencyData[y * width + x] = true;
						}
					}
				}
			}
			return !TransparencyData[yy * width + xx];
		}
		
		public override DHView HitTest(CCPoint point) {
			return HitTestWithRadius(point, 30);
		}
		
		/// <summary>
		/// Hidden or disabled views never hit. An optional subview_hit_test Interactions method,
		/// given (this view, point), decides whether children are tested at all.
		/// </summary>
		public DHView HitTestWithRadius(CCPoint point, float radius) {
			if (!UserInteractionEnabled) {
				return null;
			}
			if (Hidden) {
				return null;
			}
			if (Object.Hidden) {
				return null;
			}
			bool dosubviewhittest = true;
			if (Object.StringValue("subview_hit_test") != null) {
				string f = Object.StringValue("subview_hit_test");
				MethodInfo subviewhittest = typeof(Interactions).GetMethod(f.Substring(0, 1).ToUpper() + f.Substring(1));
				if (subviewhittest != null) {
					dosubviewhittest = (bool)subviewhittest.Invoke(null, new object[] { this, point });
				}
			}
			if (dosubviewhittest) {
				ObjectView selected = null;
				float selectedz = 0;
				// Children are tested from last to first, and the hit with the highest layer
				// ZPosition wins; on a tie the first one found is kept.
				for (int i = this.Subviews.Count; i > 0; i--) {
					if (this.Subviews[i - 1] is ObjectView) {
						var sv = (ObjectView)this.Subviews[i - 1];
						DHView hittested = sv.HitTestWithRadius(this.Subviews[i - 1].ConvertPointFromParentView(point), radius);
						if (hittested != null) {
							// When the grandparent is the fetcher, a hit anywhere inside returns
							// this whole view.
							if (superview.superview is FetcherView) {
								return this;
							}
							if (!(this.Subviews[i - 1] is ObjectView)) { // Ignore things added in code
								return this;
							}
							if (selected == null || selectedz < sv.Layer.ZPosition) {
								selected = (ObjectView)hittested;
								selectedz = sv.Layer.ZPosition;
							}
						}
					}
				}
				if (selected != null) {
					return selected;
				}
			}
			// Faster to check if this is worth it before wasting time with transparency
			if (Object.BoolValue("ignore_touch")) {
				return null;
			}
			CGRect r;
			// The touch area is a box extending mostly above the touch point. On phones, radius 30
			// at (100,200) gives x 85..115 and y 155..215; doors on phones use a small centred
			// square, and pads a narrower box.
			if (!DHHouse.isPad()) {// Tall and thin on phones
				r = CGRect.Make(point.X - radius / 2, point.Y - radius * 1.5f, radius, radius * 2);
				if (Object.door) {
					r = CGRect.Make(point.X - radius / 4, point.Y - radius / 4, radius / 2, radius / 2);
				}
			} else {
				r = CGRect.Make(point.X - radius / 4, point.Y - radius * 1.5f, radius / 2, radius * 2);
			}
			if (CGRect.IntersectsRect(r, Bounds)) {
				// Pixel-accurate objects probe the point, then the points one radius left, right
				// and toward smaller Y, then two diagonal points using radius/1.7 at twice that
				// distance: radius 30 gives (x±17.6, y-35.3).
				if (Object.BoolValue("transparency_hitbox")) {
					float pointx = point.X;
					float pointy = point.Y;
					DHView hittested = HitTestPoint(point);
					if (hittested != null) return hittested;
					hittested = HitTestPoint(new CCPoint(pointx - (float)radius, pointy));
					if (hittested != null) return hittested;
					hittested = HitTestPoint(new CCPoint(pointx + (float)radius, pointy));
					if (hittested != null) return hittested;
					hittested = HitTestPoint(new CCPoint(pointx, pointy - (float)radius));
					if (hittested != null) return hittested;

					radius /= (float)1.7;
					hittested = HitTestPoint(new CCPoint(pointx + (float)radius, pointy - (float)(radius * 2)));
					if (hittested != null) return hittested;
					hittested = HitTestPoint(new CCPoint(pointx - (float)radius, pointy - (float)(radius * 2)));
					if (hittested != null) return hittested;
					return null;
				} else {
					return this;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Plain objects hit anywhere inside Bounds, while transparency_hitbox objects also need an
		/// opaque pixel there.
		/// </summary>
		public DHView HitTestPoint(CCPoint point) {
			// Don't modify the radius for rectangles, it's not worth it - lots of false positives
			if (CGRect.ContainsPoint(Bounds, point)) {
				if (!Object.BoolValue("transparency_hitbox")) {
					return this;
				} else {
					if (IsTransparentAtXAndY((int)point.X, (int)point.Y)) {
						return null;
					} else {
						return this;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Same as HitTestPoint, but hidden views and ignored objects never hit.
		/// </summary>
		public DHView HitTestPointVisible(CCPoint point) {
			if (Hidden) {
				return null;
			}
			if (CGRect.ContainsPoint(Bounds, point)) {
				if (Object.BoolValue("ignore")) {
					return null;
				}
				if (!Object.BoolValue("transparency_hitbox")) {
					return this;
				} else {
					if (IsTransparentAtXAndY((int)point.X, (int)point.Y)) {
						return null;
					} else {
						return this;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Resizes the frame so its free edge follows the touch with a 30 unit margin, clamped
		/// between open_until (default 60) and full width. With the left side fixed, rect 100..300
		/// and x 150 give an edge at 180, so the width is 200-(300-180) = 80.
		/// </summary>
		public void SetFixedSideFrame(CCPoint location) {
			var open_until = (float)Object.NumberValue("open_until");
			if (open_until == 0) {
				open_until = 60;
			} 
			if (Object.StringValue("fixed_side").IsEqualToString("left")) {
				var newwidth = location.X + 30;
				if (newwidth > CGRect.GetMaxX(Object.Rect)) {
					newwidth = CGRect.GetMaxX(Object.Rect);
				}
				if (newwidth < CGRect.GetMinX(Object.Rect) + open_until) {
					newwidth = CGRect.GetMinX(Object.Rect) + open_until;
				}
				Frame = CGRect.Make(CGRect.GetMinX(Object.Rect), CGRect.GetMinY(Frame), Object.Width - (CGRect.GetMaxX(Object.Rect) - newwidth), Object.Height);
			} else {
				var newmin = location.X - 30;
				if (newmin < CGRect.GetMinX(Object.Rect)) {
					newmin = CGRect.GetMinX(Object.Rect);
				}
				if (newmin > CGRect.GetMaxX(Object.Rect) - open_until) {
					newmin = CGRect.GetMaxX(Object.Rect) - open_until;
				}
				Frame = CGRect.Make(newmin, CGRect.GetMinY(Frame), Object.Width - (newmin - CGRect.GetMinX(Object.Rect)), Object.Height);
			}
		}

		/// <summary>
		/// Orders the two views by area, so pixel tests run against the smaller one's image, and
		/// compares their frames in room coordinates. Detached views never intersect.
		/// </summary>
		public bool IntersectsWith(ObjectView other) {
			if (other == null) {
				return false;
			}
			ObjectView smaller = this;
			ObjectView bigger = other;
			if (CGRect.GetWidth(smaller.Bounds) * CGRect.GetHeight(smaller.Bounds) < CGRect.GetWidth(bigger.Bounds) * CGRect.GetHeight(bigger.Bounds)) {
				smaller = other;
				bigger = this;
			}
			RoomView rv = bigger.RoomView;
			if (rv == null || bigger.superview == null || smaller.superview == null) {
				return false;
			}
			CGRect biggerFrame = bigger.superview.ConvertRectToView(bigger.Frame, rv);
			CGRect smallerFrame = smaller.superview.ConvertRectToView(smaller.Frame, rv);
			// A plain rectangle test is used unless either side asks for transparency;
			// simple_hitbox or a missing image also falls back to it.
			if (!smaller.Object.BoolValue("transparency_hitbox") && 
				!bigger.Object.BoolValue("transparency_hitbox")) {
				return CGRect.IntersectsRect(biggerFrame, smallerFrame);
			} else {
				if (smaller.Object.BoolValue("simple_hitbox") ||
				    bigger.Object.BoolValue("simple_hitbox") ||
				    smaller.CurrentImage == null || bigger.CurrentImage == null) {
					return CGRect.IntersectsRect(biggerFrame, smallerFrame);
				}
				if (!CGRect.IntersectsRect(biggerFrame, smallerFrame)) {
					return false;
				}
				// Nine points of the bigger frame (corners, centre and edge midpoints) are tested
				// against the smaller view's pixels, so small items are not missed when big ones
				// overlap them.
				biggerFrame = rv.ConvertRectToView(biggerFrame, smaller);
				CCPoint p = new CCPoint(CGRect.GetMinX(biggerFrame), CGRect.GetMinY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMidX(biggerFrame), CGRect.GetMidY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMinX(biggerFrame), CGRect.GetMaxY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMaxX(biggerFrame), CGRect.GetMinY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMaxX(biggerFrame), CGRect.GetMaxY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMidX(biggerFrame), CGRect.GetMinY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMidX(biggerFrame), CGRect.GetMaxY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMinX(biggerFrame), CGRect.GetMidY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				p = new CCPoint(CGRect.GetMaxX(biggerFrame), CGRect.GetMidY(biggerFrame));
				if (smaller.HitTestPoint(p) != null) return true;
				return false;	
			}
		}
		
		/// <summary>
		/// On a change of partner, the old action is unregistered and its "&lt;Action&gt;_stop"
		/// method is called, so "pour" calls Pour_stop(view). With the same partner, the action is
		/// replaced without a stop call. Continuous actions are registered with the room each time.
		/// </summary>
		public void InteractingWithInteraction(ObjectView subject, DHInteraction action) {
			if (subject != _interactingWith) {
				if (InteractingWithAction != null) {
					if(RoomView != null) {
						RoomView.RemoveInteractingObjectView(this);
					}
					MethodInfo stopInteraction = typeof(Interactions).GetMethod((InteractingWithAction.Action + "_stop").Substring(0, 1).ToUpper() + (InteractingWithAction.Action + "_stop").Substring(1));
					if (stopInteraction != null) {
						stopInteraction.Invoke(null, new[] { this });
					}
				}
			}
			InteractingWithAction = action;
			_interactingWith = subject;
			if (action != null && action.Continuous) {
				if (RoomView != null) {
					RoomView.AddInteractingObjectView(this);
				}
			}
		}
		
		/// <summary>
		/// The guard keeps repeated calls (explicit, then finaliser) from stopping sounds or
		/// destroying the physics body twice. The body's UserData is cleared before destruction,
		/// and the ghost is unlinked.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposed) return;
			base.Dispose(disposing);
			UnscheduleAll();
			foreach (DHView v in Subviews) {
				v.Dispose ();
				if (v is ParticleEmitter) {
					((ParticleEmitter)v).Freeze();
				}
			}
			if (B2Body != null) {
				B2Body.UserData = null;
				B2Body.World.DestroyBody(B2Body);
			}
			if (sound != null) {
				sound.Stop();
			}
			if (finishingSound != null) {
				finishingSound.Stop();
			}
			if (BackgroundSound != null) {
				BackgroundSound.Stop();
				BackgroundSound.Release();
			}
			if (Ghost != null) {
				Ghost.GhostOf = null;
			}
			TransparencyData = null;
			sound = null;
			finishingSound = null;
			BackgroundSound = null;
			disposed = true;

		}
		
		~ObjectView() {
			Dispose (false);
		}
		
		/// <summary>
		/// Collects interactive descendants depth-first, each child after its own contents. Hidden,
		/// interaction-disabled and ghosted children are skipped, since a ghost stands in for its
		/// original in the room. Hidden objects and contents_dont_interact holders return an empty
		/// list.
		/// </summary>
		public CCRawList<ObjectView> GetSubViewsForInteractions() {
			var subviewsForInteractions = new CCRawList<ObjectView>(false);
			if (Object.Hidden) {
				return subviewsForInteractions;
			}
			if (Object.BoolValue("contents_dont_interact")) {
				return subviewsForInteractions;
			}
			foreach (DHView v in Subviews) {
				if (v is ObjectView && !v.Hidden && !((ObjectView)v).InteractionsDisabled) {
					if (((ObjectView)v).Ghost == null) {
						if (!Object.BoolValue("contents_dont_interact")) {
							subviewsForInteractions.AddRange(((ObjectView)v).GetSubViewsForInteractions());
						}
						subviewsForInteractions.Add((ObjectView)v);
					}
				}
			}
			return subviewsForInteractions;
		}
		
		/// <summary>
		/// Returns true when a drop or drag interaction fired. A dropped object still moving fast
		/// (squared speed over 500) interacts with nothing.
		/// </summary>
		public bool DoInteractions(bool moving) {
			ObjectView moved = this;
			if (InteractionsDisabled) {
				return false;
			}
			if (moved.Object.Hidden) {
				moved.InteractingWith = null;
				return false;
			}
			RoomView roomview = RoomView;
			ObjectView onView;
			ObjectView offView;
			if (moved.Object.Vector_squared > 500 && !moving) {
				moved.InteractingWith = null;
				return false;
			}
			// Candidates are all of the room's interactive views except this view's own
			// descendants, so an object never interacts with what it holds.
			CCRawList<ObjectView> allObjectViews = new CCRawList<ObjectView>(this.RoomView.GetAllObjectViewsForInteraction(), false); // Ugly conversion
			foreach (DHView vv in AllSubViews) {
				if (vv is ObjectView) {
					allObjectViews.FastRemove((ObjectView)vv);
				}
			}
			bool doneOnInteraction = false;
			CGRect movedFrame = Frame;
			if (superview != roomview) {
				movedFrame = superview.ConvertRectToView(Frame, roomview);
			}
			foreach (ObjectView otherView in allObjectViews) {
				DHObject other = otherView.Object;
				if (other.Hidden) {
					continue;
				}
				onView = otherView;
				offView = moved;
				var interactions = onView.Object.InteractsWithWhileMoving(offView.Object, moving);
				bool stillPossible = false;
				// While dragging, a pair with no interactions is skipped unless the special cases
				// below could still apply: clothes, seats and bandages.
				if (moving && interactions.Count == 0) {
					stillPossible = true;
					var clothing = offView.Object.ObjectValue("clothes") as NSDictionary;
					if (clothing != null) {
						stillPossible = false; // Clothes interactions done from the clothes view first if there is one
					} else if (onView.Object.StringValue("seat") != null) {
						stillPossible = false; // Don't drop onto chairs carelessly
					} else if (offView.Object.IsType("bandage")) {
						stillPossible = false;
					}
				}
				CGRect tmpFrame = onView.Frame;
				if (stillPossible) {
					continue;
				}
				if (onView.superview != roomview) {
					tmpFrame = onView.superview.ConvertRectToView(onView.Frame, roomview);
				}
				if (!CGRect.IntersectsRect(tmpFrame, movedFrame)) {
					continue;
				}
				if (onView.Object.Open) {
					continue;
				}
				if (onView.Object.Position_state.IsEqualToString("sleep") && !onView.Object.PersonType.IsEqualToString("baby")) {
					continue;
				}
				// Pairs are skipped when they don't overlap, when the target is open, when it is a
				// sleeping non-baby, or when it already holds the dragged view.
				if (offView.superview == onView) {
					continue;
				}
				if (offView.Object.Hidden) {
					continue;
				}
				NSDictionary clothesDict = offView.Object.ObjectValue("clothes") as NSDictionary;
				// Clothes fit a person whose type matches the "for" string or any entry of the
				// "for" array. They also need the garment centre within 50 units of the person's
				// centre (squared distance under 2500). Dropping wears them; dragging tries them
				// on once per new target.
				if (clothesDict != null && onView.Object.IsType("person") && onView.IntersectsWith(offView)) {
					NSObject forWhat = clothesDict.ObjectForKey("for");
					bool fits = false;
					if (forWhat is NSString) {
						fits = onView.Object.PersonType.IsEqualToString(((NSString)forWhat).ToString());
					} else {
						foreach (NSString s in (NSArray)forWhat) {
							if (onView.Object.PersonType.IsEqualToString(s.ToString())) {
								fits = true;
							}
						}
					}
					if (fits) {
						CCPoint onPoint = offView.superview.ConvertPointToView(offView.Center, onView);
						double dist = Math.Pow(onView.Bounds.size.Width / 2 - onPoint.X, 2) + Math.Pow(onView.Bounds.size.Height / 2 - onPoint.Y, 2);
						if (dist < 50 * 50) {
							if (!moving) {
								onView.Wear(offView);
								return true;
							}
							if (offView.Object.Moving) {
								if (offView.InteractingWith != onView) {
									onView.TryOn(offView);
								}
								offView.InteractingWithInteraction(onView, DHInteraction.DummyInteraction("tryOn"));
								return true;
							}
						}
					}
				}
				if (offView.Object.IsType("bandage") && !offView.Object.held && onView.Object.IsType("person") && !onView.Object.IsType("pet") && onView.IntersectsWith(offView) && !onView.Object.PersonType.IsEqualToString("baby")) {
					DHObject person = onView.Object;
					ObjectView bandageView = offView;
					CGRect converted = bandageView.superview.ConvertRectToView(bandageView.Frame, onView);
					string holderType = person.PersonType;
					var bandages = new NSDictionary();
					NSArray personBandages = person.GetObjectsOn("bandages") as NSArray;
					if (personBandages != null) {
						foreach (DHObject j in personBandages) {
							bandages[j.StringValue("bandageon")] = new NSNumber(true);
						}
					}
					// A bandage goes to the first free spot its frame touches: the left hand rect
					// shifted (25,-25), the right hand rect shifted (-25,-25), or the head.
					// Dragging only previews the pose, and dropping attaches it to "bandages" with
					// its spot recorded in bandageon.
					if (CGRect.IntersectsRect(CGRect.Offset(person.GetRectFor("lefthand").CGRectValue(), 25f, -25f), converted) && bandages["leftarm"] is NSNull) {
						bandageView.Object.Position_state = holderType + "-arm-left-stand";
						if (!moving) {
							bandageView.Object.StringValue("bandageon", "leftarm");
							onView.Hold(bandageView, "bandages");
							return true;
						}
					} else if (CGRect.IntersectsRect(CGRect.Offset(person.GetRectFor("righthand").CGRectValue(), -25f, -25f), converted) && bandages["rightarm"] is NSNull) {
						bandageView.Object.Position_state = holderType + "-arm-right-stand";
						if (!moving) {
							bandageView.Object.StringValue("bandageon", "rightarm");
							onView.Hold(bandageView, "bandages");
							return true;
						}
					} else if (CGRect.IntersectsRect(person.GetRectFor("head").CGRectValue(), converted) && bandages["head"] is NSNull) {
						bandageView.Object.Position_state = "onhead";
						if (!moving) {
							bandageView.Object.StringValue("bandageon", "head");
							onView.Hold(bandageView, "bandages");
							return true;
						}
					} else if (moving) {
						bandageView.Object.Position_state = "moving";
					} else {
						bandageView.Object.Position_state = "";
						bandageView.Object.StringValue("bandageon", "");
					}
					bandageView.UpdateImage();
				}
				// On a drop onto a person or holder (not a pet), hats, necklaces, glasses and
				// holdable items go to the first matching part they overlap, provided that part is
				// visible. The head rect is moved 20 units down first.
				if (onView.Object.IsType("person") || onView.Object.IsType("holder")) {
					if (!onView.Object.IsType("pet")) {
						if (clothesDict == null || offView.InteractingWith == null) {
							if (!moving) {
								if (offView.Object.Hat || offView.Object.IsType("necklace")) {
									CGRect headRect = onView.Object.GetRectFor("head")?.CGRectValue();
									if (headRect != null) {
										headRect = CGRect.Make(headRect.origin.X, headRect.origin.Y + 20, CGRect.GetWidth(headRect), CGRect.GetHeight(headRect));
										CGRect offFrame = offView.superview.ConvertRectToView(offView.Frame, onView);
										if (CGRect.IntersectsRect(headRect, offFrame) && onView.RoomView.IsPartVisibleRectExclude(onView, onView.ConvertRectToView(headRect, onView.RoomView), offView)) {
											if (onView.Object.HasPart("head") && offView.Object.Hat) {
												onView.Hold(offView, "head");
												moved.InteractingWith = null;
												return true;
											} else if (onView.Object.HasPart("necklace") && offView.Object.IsType("necklace")) {
												onView.Hold(offView, "necklace");
												moved.InteractingWith = null;
												return true;
											}
										}
									}
								}
							}
							if (!moving && offView.Object.IsType("necklace")) {
								CGRect neckRect = onView.Object.GetRectFor("necklace")?.CGRectValue();
								CGRect offFrame = offView.superview.ConvertRectToView(offView.Frame, onView);
								if (onView.Object.HasPart("necklace") && CGRect.IntersectsRect(neckRect, offFrame) && onView.RoomView.IsPartVisibleRectExclude(onView, onView.ConvertRectToView(neckRect, onView.RoomView), offView)) {
									onView.Hold(offView, "necklace");
									moved.InteractingWith = null;
									return true;
								}
							}
							if (!moving && offView.Object.Glasses) {
								CGRect glassesRect = onView.Object.GetRectFor("glasses")?.CGRectValue();
								CGRect offFrame = offView.superview.ConvertRectToView(offView.Frame, onView);
								if (onView.Object.HasPart("glasses") && CGRect.IntersectsRect(glassesRect, offFrame) && onView.RoomView.IsPartVisibleRectExclude(onView, onView.ConvertRectToView(glassesRect, onView.RoomView), offView)) {
									onView.Hold(offView, "glasses");
									moved.InteractingWith = null;
									return true;
								}
							}
							if (!moving && offView.Object.Holdable) {
								CGRect leftHandRect = onView.Object.GetRectFor("lefthand")?.CGRectValue();
								CGRect offFrame = offView.superview.ConvertRectToView(offView.Frame, onView);
								if (onView.Object.HasPart("lefthand") && CGRect.IntersectsRect(leftHandRect, offFrame) && onView.RoomView.IsPartVisibleRectExclude(onView, onView.ConvertRectToView(leftHandRect, onView.RoomView), offView)) {
									onView.Hold(offView, "lefthand");
									moved.InteractingWith = null;
									return true;
								}
								CGRect rightHandRect = onView.Object.GetRectFor("righthand")?.CGRectValue();
								offFrame = offView.superview.ConvertRectToView(offView.Frame, onView);
								if (onView.Object.HasPart("righthand") && CGRect.IntersectsRect(rightHandRect, offFrame) && onView.RoomView.IsPartVisibleRectExclude(onView, onView.ConvertRectToView(rightHandRect, onView.RoomView), offView)) {
									onView.Hold(offView, "righthand");
									moved.InteractingWith = null;
									return true;
								}
							}
						}
					}
				}
				if (onView.IntersectsWith(offView)) {
					// Seating needs the sitter's bottom point within seatradius (default 35) of
					// the seat point, and seat_for may restrict person types. Seat (100,200) and
					// bottom (120,210) give 400+100 = 500, under 1225, so it sits. Dragging only
					// previews the pose at layer z 400000.
					if (offView.Object.NumberValue("bottomy") != 0 && onView.Object.StringValue("seat") != null && !offView.Object.held) {
						bool seatingpos = true;
						var seatfor = onView.Object.ObjectValue("seat_for");
						if (!(seatfor is NSNull)) {
							seatingpos = ((NSDictionary)seatfor).ObjectForKey(offView.Object.PersonType).BoolValue();
						}
						if (seatingpos) {
							CCPoint seat = new CCPoint((float)onView.Object.NumberValue("seatx"), (float)onView.Object.NumberValue("seaty"));
							CCPoint seatbase = new CCPoint(offView.Object.Width / 2 + (float)offView.Object.NumberValue("bottomx"), offView.Object.Height / 2 + (float)offView.Object.NumberValue("bottomy"));
							CCPoint cp = offView.ConvertPointToView(seatbase, onView);
							double its = Math.Pow(seat.X - cp.X, 2) + Math.Pow(seat.Y - cp.Y, 2);
							var oldps = offView.Object.Position_state.Copy();
							var seatradius = (int)onView.Object.NumberValue("seatradius");
							if (seatradius == 0) {
								seatradius = 35;
							}
							if (its < (seatradius*seatradius)) {
								offView.Object.Position_state = "sitting-" + onView.Object.StringValue("seat");
								if (!moving) {
									offView.Sit(onView);
								} else {
									offView.Layer.ZPosition = 200000 * 2;
								}
								offView.InteractingWithInteraction(onView, DHInteraction.DummyInteraction("sitting"));
								if (!offView.Object.Position_state.IsEqualToString(oldps)) {
									offView.UpdateImage();
								}
								return true;
							}
						}
					}
					// Non-collision interactions run their Interactions method through a delegate
					// cache keyed by action; missing methods are cached as null so they are not
					// looked up again. Subject interactions swap the roles for the call and swap
					// them back after.
					if (interactions.Count > 0) {
						foreach (DHInteraction interaction in interactions) {
							if (!interaction.Collision) {
								if (interaction.Subject) {
									ObjectView viewtmp = offView;
									offView = onView;
									onView = viewtmp;
								}
								var offHolder = offView.Object.GetHolderOfType("person");
								var onHolder = onView.Object.GetHolderOfType("person");
								var offProbStart = offHolder == null ? 0 : offHolder.ObjectSyncVal;
								var onProbStart = onHolder == null ? 0 : onHolder.ObjectSyncVal;
								bool wethinkitsokay = true;
								// A check state is tried by briefly applying that pose to the
								// dragged object and testing overlap, then restoring the old pose
								// and image.
								if (interaction.Check_position_state != null) {
									string oldopss = offView.Object.Position_state.Copy();
									offView.Object.Position_state = interaction.Check_position_state;
									offView.UpdateImage();
									if (!offView.IntersectsWith(onView)) {
										wethinkitsokay = false;
									}
									offView.Object.Position_state = oldopss;
									offView.UpdateImage();
								}
								if (interaction.Check_state != null) {
									string oldoss = offView.Object.Position_state.Copy();
									offView.Object.Position_state = interaction.Check_state;
									offView.UpdateImage();
									if (!offView.IntersectsWith(onView)) {
										wethinkitsokay = false;
									}
									offView.Object.Position_state = oldoss;
									offView.UpdateImage();
								}
								if (wethinkitsokay) {
									Func<ObjectView, ObjectView, bool> StaticMethodDelegate = null;
									if (!Interactions.DelegateCache.TryGetValue (interaction.Action, out StaticMethodDelegate)) {
										MethodInfo me = typeof(Interactions).GetMethod (interaction.Action.Substring (0, 1).ToUpper () + interaction.Action.Substring (1), new System.Type[] {typeof(ObjectView), typeof(ObjectView) });
										if (me != null) {
											StaticMethodDelegate = (Func<ObjectView, ObjectView, bool>)
													System.Delegate.CreateDelegate (typeof(Func<ObjectView, ObjectView, bool>), me);
										}
										// Cache the delegate that was just created with CreateDelegate.
										Interactions.DelegateCache [interaction.Action] = StaticMethodDelegate;
									}
									if (StaticMethodDelegate != null && StaticMethodDelegate.Invoke(onView, offView)) {
										// The fetcher is refreshed for each person holder whose
										// sync value changed during the call, and only once when
										// both sides share the same holder.
										if (onHolder?.ObjectSyncVal != onProbStart) {
											FetcherView.SharedFetcherView.UpdatePerson(onHolder);
										}
										if (onHolder != offHolder) {
											if (offHolder?.ObjectSyncVal != offProbStart) {
												FetcherView.SharedFetcherView.UpdatePerson(offHolder);
											}
										}
										if (!moving) {
											onView.Object.StopMoving();
										}
										if (moving) {
											doneOnInteraction = true;
											InteractingWithFrameLock = true;
											if (onView == moved) {
												moved.InteractingWithInteraction(offView, interaction);
											} else {
												moved.InteractingWithInteraction(onView, interaction);
											}
										} else {
											moved.InteractingWith = null;
										}
										return true;
									}
								}
								if (interaction.Subject) {
									ObjectView viewtmp = offView;
									offView = onView;
									onView = viewtmp;
								}
							}
						}
					}
				}
			}
			if (!doneOnInteraction) {
				moved.InteractingWith = null;
			}
			return doneOnInteraction;
		}
		
		/// <summary>
		/// Records each child's centre in room coordinates before reparenting, so any ghosts can
		/// animate from where the hands were.
		/// </summary>
		public void Sit(ObjectView seatView) {
			CCPoint p = this.Center;
			var subviews = this.Subviews;
			NSArray subviewcenters = new NSArray(subviews.Count);
			for(int i = 0; i < subviews.Count; i++) {
				subviewcenters.Add(new DHPoint(ConvertPointToView(subviews[i].Center, this.RoomView)));
			}
			// When the seat is taken and its alternate_seat is free, the view sits on the
			// alternate seat instead.
			if (seatView.Object.GetObjectOn("seat") != null) {
				string alternateSeat = seatView.Object.StringValue("alternate_seat");
				if (alternateSeat != null) {
					ObjectView alternateSeatView = seatView.RoomView.FindObjectViewWithName(alternateSeat);
					if (alternateSeatView != null) {
						if (alternateSeatView.Object.GetObjectOn("seat") == null) {
							this.Sit(alternateSeatView); // Stack on the alt seat instead
							return;
						}
					}
				}
			}
			CCPoint seat = new CCPoint((float)seatView.Object.NumberValue("seatx"), (float)seatView.Object.NumberValue("seaty"));
			// For a wheelchair, the current occupant is refreshed before Hold displaces it.
			if (seatView.Object.IsType("wheelchair")) {
				DHObject onSeat = seatView.Object.GetObjectOn("seat");
				if (onSeat != null) {
					onSeat.Updated();
					FetcherView.SharedFetcherView.UpdatePerson(onSeat);
				}
			}
			seatView.Hold(this, "seat");
			if (seatView.Object.IsType("wheelchair")) {
				Object.Updated();
				FetcherView.SharedFetcherView.UpdatePerson(Object);
			}
			// The view keeps its screen position in the new parent until UpdatePosition animates
			// it to the seat.
			this.Center = RoomView.ConvertPointToView(p, superview);
			// If sitting when shrunk, make a seperate ghost view!
			this.Object.NumberValue("scale", 1);
			this.Scale = 1;
			this.Object.Position_state = "sitting-" + seatView.Object.StringValue("seat");
			UpdateImage();
			float xlo = 0;
			float ylo = 0;
			// Odd pixel sizes get a half-unit offset so the image stays on whole pixels; a width
			// of 51 adds 0.5 to X.
			if ((int)this.Object.Width % 2 == 1) {
				xlo = 0.5f;
			}
			if ((int)this.Object.Height % 2 == 1) {
				ylo = 0.5f;
			}
			// The object is placed so that its bottom point (bottomx, bottomy) lands on the seat
			// point.
			this.Object.Center = new CCPoint(seat.X - (float)this.Object.NumberValue("bottomx") + xlo, seat.Y - (float)this.Object.NumberValue("bottomy") + ylo);
			this.Object.Drop_position_state = this.Object.Position_state;
			CCPoint oldCenter = this.Center;
			// The view jumps to its final centre only while ghosts are built there; ghosts then
			// animate from the recorded hand positions, and the old centre is restored for
			// UpdatePosition.
			this.Center = this.Object.Center;
			if (seatView.Object.NumberValue("ghost_holding_z") != 0) {
				CreateHoldingGhostViews();
				// We want them to stay behind!
				for (int i = 0; i < subviews.Count; i++) {
					var holderview = subviews[i] as ObjectView;
					if (holderview != null) {
						if (holderview.Ghost != null) {
							CCPoint holderOldPos = holderview.Ghost.Center;
							holderview.Ghost.Center = ((DHPoint)subviewcenters[i]).CGPointValue();
							ObjectView.Animate(0.3, () => {
								holderview.Ghost.Center = holderOldPos;
							});
						}
					}
				}
			}
			this.Center = oldCenter;
			UpdatePosition();
		}
		
		/// <summary>
		/// Only objects held by something with ghost_holding_z get ghosts, and only for items in
		/// either hand without a physics body. Ghosts share the view's scale and sit at layer z
		/// ghost_holding_z*200.
		/// </summary>
		void CreateHoldingGhostViews() {
			float ghost_holding_z = 0;
			if (this.Object.held) {
				ghost_holding_z = (float)(this.Object.held_by.NumberValue("ghost_holding_z"));
			}
			if (ghost_holding_z != 0) {
				List<string> ghostparts = new List<string>();
				ghostparts.Add("lefthand");
				ghostparts.Add("righthand");
				foreach (string c in ghostparts) {
					DHObject wearing = this.Object.GetObjectOn(c);
					if (wearing != null) {
						ObjectView wearingview = this.FindObjectView(wearing);
						if (wearingview != null && wearingview.B2Body == null) {
							ObjectView ghostview = wearingview.CreateGhostView();
							ghostview.Scale = Scale;
							ghostview.Layer.ZPosition = (int)(ghost_holding_z * 200);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// An existing ghost is only re-centred. Otherwise a "ghost" copy is added to the room, or
		/// to the current room view when detached, and takes the original's screen position. The
		/// original is then hidden, made untouchable and moved far off-screen.
		/// </summary>
		public ObjectView CreateGhostView() {
			if (Ghost != null) {
				Ghost.Center = superview.ConvertPointToView(Object.Center, Ghost.superview);
				return Ghost;
			}
			ObjectView ghostview = new ObjectView(Object,false,"ghost");
			// Visible physics-driven descendants are dropped into the room first, so they stay in
			// the simulation rather than vanishing with the original.
			foreach (DHView s in AllSubViews) {
				if (s is ObjectView && ((ObjectView)s).B2Body != null && !s.Hidden) {
					((ObjectView)s.superview).Drop(s as ObjectView);
				}
			}
			Ghost = ghostview;
			if (RoomView != null) {
				RoomView.AddSubview(ghostview);
			} else {
				DHHouse.Controller.CurrentRoomView.AddSubview(ghostview);
			}
			// The ghost is positioned before the original is moved away, because the conversion
			// uses the original's current centre.
			ghostview.Center = ghostview.superview.ConvertPointFromView(Center, superview);
			Hidden = true;
			UserInteractionEnabled = false;
			Center = new CCPoint(-10000, -10000);
			ghostview.GhostOf = this;
			ghostview.MPClocalDrag = MPClocalDrag;
			ghostview.MPCisLocalTouch = MPCisLocalTouch;
			return ghostview;
		}
	}
}
