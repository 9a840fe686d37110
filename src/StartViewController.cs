/*
 * Builds and drives the title screen shown around the dollhouse: a 1024x768 root view holding a
 * background, family figures, a logo, start and reset buttons, and Appview, the container the game
 * is shown in. The constructor runs CreateView and then adds more buttons. ViewDidLoad must follow
 * before Loading, DoneLoading or _pause run, since it creates resetButton, spinner and, on the
 * phone path, blackout. _start enlarges Appview over the title and hides everything else, and
 * _pause reverses that, refreshing the figures through SetFamily and shrinking Appview into a
 * tilted, faded thumbnail. The Paused flag stops a second pause from running.
 */
using System;
using CocosSharp;
using Claunia.PropertyList;
using System.Net;
using System.Net.NetworkInformation;
using Android.Net.Wifi;
using Android.Content;
using Android.Content.PM;

namespace BriroVia
{
	public class StartViewController
	{
		DHImageView mummy;
		DHImageView daddy;
		DHImageView girl;
		DHImageView boy;
		DHImageView baby;
		DHImageView logo;
		DHImageView Storessign;
		DHView clouds;
		DHButton startButton;
		DHButton connectButton;
		DHImageView bg;
		DHImageView spinner;
		DHView phoneStartViewHolder;
		DHImageView Advert;
		DHImageView connectrequestbutton;
		DHLabel connectrequestlabel;
		DHView dhrootview;
		DHImageView Pin;
		DHButton resetButton;
		DHButton ad;
		/// <summary>
		/// Lets DoAnimations play its intro only once, because the intro clears it at the end of
		/// its first full run.
		/// </summary>
		bool firstRun;
		DHButton more;
		DHView blackout;
		DHLabel wifi;
		/// <summary>
		/// Time of the last touch-down on the reset button, stamped by ResetButtonDown.
		/// </summary>
		DateTime resetDown;
		CCSprite blackoutLayer;

		public DollHouseViewController Dhcontroller { get; set; }
		public DHView Appview { get; private set; }
		/// <summary>
		/// Set true in the constructor, so the title screen counts as showing until _start runs.
		/// </summary>
		public bool Paused { get; private set; }

		public StartViewController ()
		{
			// CreateView must run first because it creates startButton, baby and Appview, which
			// the lines below use.
			CreateView ();

			Paused = true;
			firstRun = true;

			var briroviaimage = DHImage.ImageNamed ("lite.png");
			var briroviaview = new DHImageView (briroviaimage);
			// isPad returns true, so the fixed (370, 150) placement is used; the other branch
			// would scale the image by 480/1024.
			if (isPad ()) {
				briroviaview.Frame = new CGRect (370, 150, briroviaimage.Size.Width, briroviaimage.Size.Height);
			} else {
				briroviaview.Frame = new CGRect (173, 60, briroviaimage.Size.Width * 480 / 1024, briroviaimage.Size.Height * 480 / 1024);
			}
			View.AddSubview (briroviaview);

			if (isPad ()) {
				var getMoreRoomsiPad = DHImage.ImageNamed ("get_more_rooms_ipad.png");
				more = new DHButton ();
				more.SetImageForState (getMoreRoomsiPad, UIControlState.Normal);
				// Pins the button to the bottom-right corner of the 1024x768 space, with x = 1024
				// - width and y = 768 - height.
				more.Frame = new CGRect (1024 - getMoreRoomsiPad.Size.Width, 768 - getMoreRoomsiPad.Size.Height, getMoreRoomsiPad.Size.Width, getMoreRoomsiPad.Size.Height);
				more.AddTargetActionForControlEvents (ShowAdvert, UIControlEvent.TouchUpInside);

				// Move start button to a balanced position
				startButton.Center = new CocosSharp.CCPoint (startButton.Center.X, startButton.Center.Y - 130);
			} else {
				var getMoreRooms = DHImage.ImageNamed ("get_more_rooms.png");
				more = new DHButton ();
				more.SetImageForState (getMoreRooms, UIControlState.Normal);
				more.Frame = new CGRect (0, (640-getMoreRooms.Size.Height)*0.5f, getMoreRooms.Size.Width*0.5f, getMoreRooms.Size.Height*0.5f);
				more.AddTargetActionForControlEvents (ShowAdvert, UIControlEvent.TouchUpInside);
			}
			View.AddSubview (more);

			baby.Layer.ZPosition = 50;

			// Keeps Appview above the title content that this constructor adds after CreateView.
			View.BringSubviewToFront (Appview);
		}

		/// <summary>
		/// Sizes the root view and lays out the static title art inside it. The height is fixed at
		/// 768 and the width follows from the aspect ratio, then each side is divided by its scale
		/// factor so that ScaleX/ScaleY on the root restore it. With the fixed 1024x768 size both
		/// factors stay 1 and the root is 1024x768.
		/// </summary>
		void CreateView ()
		{
			var size = new CocosSharp.CCSize (1024, 768);
			float w = size.Width;
			float h = size.Height;
			// size doesn't know about orientation, so let's fix that
			if (w < h) {
				w = h;
				h = size.Width;
			}

			float scalew=1;
			float scaleh=1;

			Utils.Log ("w=" + w + " h=" + h);

			var realsize = new CocosSharp.CCSize (1024,768);

			Utils.Log ("real w=" + realsize.Width + " h=" + realsize.Height);

			// Each factor is the real size over the computed one, with scaleh taken from the
			// widths and scalew from the heights, and both stay 1 when the sizes match.
			if (realsize.Width != w) {
				scaleh = realsize.Width / w;
			}

			if (realsize.Height != h) {
				scalew = realsize.Height / h;
			}

			float oldh = h;
			float oldw = w;

			// With w=1024 and h=768, h/768 is 1 so w stays 1024, and then h = 1024/1024*768 = 768.
			w /= h / 768; // fit game in size 768, quite like original app
			h = w / oldw * oldh;

			// counteract scale
			w /= scalew;
			h /= scaleh;

			Utils.Log ("scalew=" + scalew + " scaleh=" + scaleh);

			Utils.Log ("final w=" + w + " h=" + h);

			// setup root view
			dhrootview = new DHView (new CGRect (0, 0, w, h));

			dhrootview.ScaleX = scalew;
			dhrootview.ScaleY = scaleh;

			// setup 1024x768 content

			// background
			bg = new DHImageView(DHImage.ImageNamed ("start_bg_wide.jpg"));
			dhrootview.AddSubview (bg);
			bg.Center = new CocosSharp.CCPoint (w / 2, h / 2);

			// assume landscape rotation so image can stretch fully across at least
			bg.Scale = w / bg.Bounds.size.Width;
			// The background is stretched to the root width but never shrunk below its natural
			// size.
			if (bg.Scale < 1)
				bg.Scale = 1;

			// setup app view
			Appview = new DHView (new CGRect (0, 0, 1024, 768));

			// add start button
			startButton = new DHButton ();
			var startButton_img = DHImage.ImageNamed ("start_button.png");
			startButton.SetImageForState (startButton_img, UIControlState.Normal);
			dhrootview.AddSubview (startButton);

			startButton.AddTargetActionForControlEvents (Start, UIControlEvent.TouchUpInside);

			// position at bottom right corner
			startButton.Frame = new CGRect (0, 0, startButton_img.Size.Width, startButton_img.Size.Height);
			// With the 1024x768 root this centres the button at (824, 568), and the constructor
			// later moves it up 130 on pad.
			startButton.Center = new CocosSharp.CCPoint (w - 200, h - 200);

			// add start logo
			var startlogo = DHImage.ImageNamed ("start_logo.png");
			logo = new DHImageView (startlogo);
			dhrootview.AddSubview(logo);
			logo.Frame = new CGRect (0, 0, startlogo.Size.Width, startlogo.Size.Height);
			// Puts the logo's top-left corner at (40, 20).
			logo.Center = new CocosSharp.CCPoint (40 + startlogo.Size.Width / 2, 20 + startlogo.Size.Height / 2);

			// add the DAD
			var startimage = DHImage.ImageNamed ("start_daddy1.png");
			daddy = new DHImageView (startimage);
			dhrootview.AddSubview(daddy);
			daddy.Frame = new CGRect (0, 0, startimage.Size.Width, startimage.Size.Height);
			daddy.Center = new CocosSharp.CCPoint (230, h - startimage.Size.Height + 150);
			// An anchor of (0.5, 0) makes the rotations in DoAnimations pivot there rather than at
			// the image centre.
			daddy.Layer.AnchorPoint = new CocosSharp.CCPoint (0.5f, 0);

			// add the MUMMY
			startimage = DHImage.ImageNamed ("start_mummy1.png");
			mummy = new DHImageView (startimage);
			dhrootview.AddSubview(mummy);
			mummy.Frame = new CGRect (0, 0, startimage.Size.Width, startimage.Size.Height);
			mummy.Center = new CocosSharp.CCPoint (405, h - startimage.Size.Height + 170);
			mummy.Layer.AnchorPoint = new CocosSharp.CCPoint (0.5f, 0);

			// add the BOY
			startimage = DHImage.ImageNamed ("start_boy1.png");
			boy = new DHImageView (startimage);
			dhrootview.AddSubview(boy);
			boy.Frame = new CGRect (0, 0, startimage.Size.Width, startimage.Size.Height);
			boy.Center = new CocosSharp.CCPoint (400, h + 110);
			// Boy and girl use a y anchor of 1 and sit 110 below the root's bottom edge;
			// DoAnimations lowers them a further 40 on its first run.
			boy.Layer.AnchorPoint = new CocosSharp.CCPoint (0.5f, 1f);

			// add the GIRL
			startimage = DHImage.ImageNamed ("start_girl1.png");
			girl = new DHImageView (startimage);
			dhrootview.AddSubview(girl);
			girl.Frame = new CGRect (0, 0, startimage.Size.Width, startimage.Size.Height);
			girl.Center = new CocosSharp.CCPoint (200, h + 110);
			girl.Layer.AnchorPoint = new CocosSharp.CCPoint (0.5f, 1f);

			// add the BABY
			startimage = DHImage.ImageNamed ("start_baby1.png");
			baby = new DHImageView (startimage);
			dhrootview.AddSubview(baby);
			baby.Frame = new CGRect (0, 0, startimage.Size.Width, startimage.Size.Height);
			baby.Center = new CocosSharp.CCPoint (335, h - startimage.Size.Height / 2 + 100);

			// Appview is added last and given a large z order so it draws over every title
			// element.
			dhrootview.AddSubview (Appview);
			Appview.Layer.ZOrder = 1000;
		}

		public DHView View
		{
			get {
				return dhrootview;
			}
		}

		/// <summary>
		/// Logs an analytics event, then opens the app's store page through a market intent; if no
		/// activity handles that intent, it retries with the web store address.
		/// </summary>
		public void ShowAdvert()
		{
			Microsoft.AppCenter.Analytics.Analytics.TrackEvent ("Advert clicked");
			
			var appId = "com.brirovia";
			try {
				DHHouse.Activity.StartActivity (new Android.Content.Intent (Android.Content.Intent.ActionView, Android.Net.Uri.Parse ("market://details?id="+appId)));
			} catch (Android.Content.ActivityNotFoundException) {
				Utils.Log ("Using alternative app url");
				DHHouse.Activity.StartActivity (new Android.Content.Intent (Android.Content.Intent.ActionView, Android.Net.Uri.Parse ("https://play.google.com/store/apps/details?id="+appId)));
			}
		}

		/// <summary>
		/// Detaches the ad button from its parent and drops the reference.
		/// </summary>
		public void RemoveAdvert()
		{
			ad.RemoveFromSuperview ();
			ad = null;
		}

		/// <summary>
		/// Swaps the buttons for the spinner, which turns -90 degrees every half second until
		/// DoneLoading stops it, and needs ViewDidLoad to have created resetButton and spinner.
		/// </summary>
		public void Loading()
		{
			resetButton.Hidden = true;
			startButton.Hidden = true;
			spinner.Alpha = 1;
			startButton.Alpha = 0;
			resetButton.Alpha = 0;
			CCRotateBy action = new CCRotateBy(0.5f,-90);
			CCRepeatForever action1 = new CCRepeatForever(action);
			spinner.RunAction(action1);
		}

		public void DoneLoading()
		{
			resetButton.Hidden = false;
			startButton.Hidden = false;
			// As in _start, the arguments are duration then delay: after 0.5 s the spinner fades
			// out and the buttons fade in over 2 s, and the endless rotation is stopped only once
			// that fade completes.
			DHView.Animate (2, 0.5, UIViewAnimationOption.CurveEaseInOut, () => 
			{
				spinner.Alpha = 0;
				startButton.Alpha = 1;
				resetButton.Alpha = 1;
			}, (bool f) => {
				spinner.StopAllActions();
			});
		}

		void DidReceiveMemoryWarning ()
		{
		}

		public void StartImmediately()
		{
			_start(true);
		}

		public void Start()
		{
			_start(false);
		}

		/// <summary>
		/// Reports a pad layout unconditionally, so every isPad check in this class takes its pad
		/// branch.
		/// </summary>
		private bool isPad ()
		{
			return true;
		}

		/// <summary>
		/// Reports false unconditionally, so the 4-inch offsets and the 1211-wide holder are not
		/// chosen.
		/// </summary>
		private bool is4inch()
		{
			return false;
		}

		/// <summary>
		/// Reveals the game. When quick is set, Appview's final state is set at once; otherwise the
		/// same changes animate over one second and the hiding of the title views waits for the
		/// completion callback. Appview accepts touches only after that last step, and startButton
		/// stays disabled until _pause enables it again.
		/// </summary>
		private void _start(bool quick)
		{
			Utils.Log ("StartView: show game");

			Paused = false;

			startButton.Enabled = false;

			// Resize app depending on platform
			if (quick) {
				if (!isPad ()) {
					if (is4inch ()) {
						Appview.Center = new CocosSharp.CCPoint (280, 160);
						blackout.Alpha = 1;
						blackout.UserInteractionEnabled = true;
					} else {
						Appview.Center = new CocosSharp.CCPoint (240, 160);
					}
				} else {
					// Centres Appview in its parent, the root, at (512, 384) for a 1024x768 root,
					// and the identity transform then undoes the 0.5 scale and 3 rotation that
					// _pause applies.
					Appview.Center = new CocosSharp.CCPoint (Appview.superview.Bounds.size.Width / 2, Appview.superview.Bounds.size.Height / 2);
				}
				Appview.Alpha = 1;
				Appview.SetIdentityTransform ();

				// Hides every sibling of Appview, including the background view, so only the game
				// remains visible.
				foreach (DHView v in View.subviews) {
					if (v != Appview) {
						v.Hidden = true;
					}
				}
				bg.Visible = false;

				// Start accepting interactions
				Appview.UserInteractionEnabled = true;
			} else {
				var duration = 1.0;
				float delay = 0;

				DHView.Animate (duration, delay, UIViewAnimationOption.CurveEaseInOut, () => {

					if (!isPad ()) {
						if (is4inch ()) {
							Appview.Center = new CocosSharp.CCPoint (280, 160);
							blackout.Alpha = 1;
							blackout.UserInteractionEnabled = true;
						} else {
							Appview.Center = new CocosSharp.CCPoint (240, 160);
						}
					} else {
						Appview.Center = new CocosSharp.CCPoint (Appview.superview.Bounds.size.Width / 2, Appview.superview.Bounds.size.Height / 2);
					}
					Appview.Alpha = 1;
					// The Advert field may be null, so it is faded only when set.
					if (Advert != null) {
						Advert.Alpha = 0;
					}
					Appview.SetIdentityTransform ();
				}, (bool finished) => {

					foreach (DHView v in View.subviews) {
						if (v != Appview) {
							v.Hidden = true;
						}
					}

					bg.Visible = false;

					// Start accepting interactions
					Appview.UserInteractionEnabled = true;
				});
			}
		}

		public void PauseImmediately()
		{
			_pause(true);
		}

		public void Pause()
		{
			_pause(false);
		}

		/// <summary>
		/// Shrinks the game back into a thumbnail on the title screen. The Paused check makes
		/// repeated calls return early, and movement is stopped and the figures are reloaded from
		/// the saved family before the title reappears.
		/// </summary>
		public void _pause(bool quick)
		{
			if (Paused) {
				return;
			}

			Utils.Log ("StartView: Pausing game");

			DHHouse.Controller.StopAllMovement (DHHouse.Controller.CurrentRoomView);

			SetFamily ();

			// Device type 0 always takes the instant path, whatever argument was passed.
			if (DHHouse.DeviceType () == 0) {
				// don't animate for iphone
				quick = true;
			}

			Paused = true;

			// Unhides everything except Appview and the invite button, which stays hidden until
			// ShowPeerInviteRequest reveals it.
			foreach (DHView v in View.subviews) {
				if (v != Appview && v != connectrequestbutton) {
					v.Hidden = false;
				}
			}
			bg.Visible = true;

				Appview.UserInteractionEnabled = false;

			// On pad, Appview ends centred at (765, 236), at half size, tilted by 3 and fully
			// transparent. In this branch the buttons are enabled at once, but in the animated
			// branch only after the animation finishes.
			if (quick) {
				if (!isPad ()) {
					Appview.Center = new CocosSharp.CCPoint (358.125f, 110.625f);
					Appview.Bounds = new CGRect (0, 0, 480, 320);
					blackout.Alpha = 0;
					blackout.UserInteractionEnabled = false;
				} else {
					Appview.Center = new CocosSharp.CCPoint (765, 236);
				}
				Appview.Alpha = 0;
				
				if (Advert != null) {
					Advert.Alpha = 1;
				}
				
				Appview.Rotation = 3;
				Appview.Scale = 0.5f;
				startButton.Enabled = true;
				resetButton.Enabled = true;
			} else {
				// This branch runs only when quick is false, so the ternary yields 0.5 s, and
				// AllowUserInteraction keeps the title usable while the animation plays.
				DHView.Animate ((quick) ? 0.1 : 0.5, 0, UIViewAnimationOption.CurveEaseOut | UIViewAnimationOption.AllowUserInteraction, () => {

					if (!isPad ()) {
						Appview.Center = new CocosSharp.CCPoint (358.125f, 110.625f);
						Appview.Bounds = new CGRect (0, 0, 480, 320);
						blackout.Alpha = 0;
						blackout.UserInteractionEnabled = false;
					} else {
						Appview.Center = new CocosSharp.CCPoint (765, 236);
					}
					Appview.Alpha = 0;
					if (Advert != null) {
						Advert.Alpha = 1;
					}
					Appview.Scale = 0.5f;
					Appview.Rotation = 3;
					
				}, (bool finished) => {
					startButton.Enabled = true;
					resetButton.Enabled = true;
				});
			}
		}

		/// <summary>
		/// Reads the saved family dictionary and loads each figure's image as "start_" + value +
		/// ".png", so a "daddy" value of "daddy1" gives start_daddy1.png, the image CreateView
		/// starts with.
		/// </summary>
		public void SetFamily()
		{
			NSDictionary family = DHHouse.SharedDHHouse ().GetFamily ();
			DHImage img;
			img = DHImage.ImageNamed ("start_" + family.ObjectForKey ("daddy") + ".png");
			daddy.Image = img;
			img = DHImage.ImageNamed ("start_" + family.ObjectForKey ("mummy") + ".png");
			mummy.Image = img;
			img = DHImage.ImageNamed ("start_" + family.ObjectForKey ("baby") + ".png");
			baby.Image = img;
			img = DHImage.ImageNamed ("start_" + family.ObjectForKey ("boy") + ".png");
			boy.Image = img;
			img = DHImage.ImageNamed ("start_" + family.ObjectForKey ("girl") + ".png");
			girl.Image = img;
		}

		/// <summary>
		/// Plays the title intro once per controller, skipping it on device type 0 and after the
		/// first run. Each figure fades in over 1.6 s (daddy after a 3 s delay) and then loops a
		/// reversing sway or bob, and the start button pulses from its identity transform after a 2
		/// s delay.
		/// </summary>
		public void DoAnimations()
		{
			if (DHHouse.DeviceType () == 0) {
				return;
			}

			if (!firstRun) {
				return;
			}

			// Removes any cloud views before the intro starts; clouds may be null.
			if (clouds != null) {
				foreach (DHView v in clouds.subviews) {
					v.RemoveFromSuperview ();
				}
			}

			SetFamily ();

			startButton.SetIdentityTransform ();
			DHView.Animate (0.9, 2, UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.Autoreverse, () => {
				startButton.Scale = 1.03f;
				startButton.Scale = 1.1f;
			}, null);

			// firstRun is always true here because of the earlier return, so boy and girl drop 40
			// below their CreateView positions.
			if (firstRun && boy != null) {
				boy.Center = new CocosSharp.CCPoint (boy.Center.X, boy.Center.Y + 40);
				girl.Center = new CocosSharp.CCPoint (girl.Center.X, girl.Center.Y + 40);
			}

			DHView.Animate (1.6, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				baby.Alpha = 1;
			}, (bool finished) => {

				DHView.Animate (0.72, 0, UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.Autoreverse, () => {
					baby.Center = new CocosSharp.CCPoint (baby.Center.X, baby.Center.Y - 5);
					baby.Rotation = 0.05729578f;
				}, (bool f) => {
				});

			});
			DHView.Animate (1.6, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				boy.Alpha = 1;
				girl.Alpha = 1;
			}, (bool finished) => {

				DHView.Animate (0.9, 0, UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.Autoreverse, () => {
					girl.Rotation = 2f;
					boy.Rotation = 2f;
				}, null);
			});
			DHView.Animate (1.6, 3, UIViewAnimationOption.AllowUserInteraction, () => {
				daddy.Alpha = 1;
			}, (bool finished) => {

				DHView.Animate (2.6, 0, UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.Autoreverse, () => {
					daddy.Rotation = 1f;
				}, null);
			});
			DHView.Animate (1.6, 0, UIViewAnimationOption.AllowUserInteraction, () => {
				mummy.Alpha = 1;
			}, (bool finished) => {

				DHView.Animate (3.1, 0, UIViewAnimationOption.Repeat | UIViewAnimationOption.AllowUserInteraction | UIViewAnimationOption.Autoreverse, () => {
					mummy.Rotation = 1f;
				}, null);
			});

			// Cleared last so that any later call returns early.
			firstRun = false;
		}

		private void AdvertImageLoaded()
		{
		}

		/// <summary>
		/// Slides the invite button in from the left. It is first placed with its centre at minus
		/// half its width, fully off screen, then moved over 1 s to plus half its width so its left
		/// edge meets 0. The label shows the "n" entry of peerInfo's "info" dictionary.
		/// </summary>
		private void ShowPeerInviteRequest(NSDictionary peerInfo)
		{
			connectrequestbutton.superview.BringSubviewToFront (connectrequestbutton);
			connectrequestlabel.SetText (((NSDictionary)peerInfo ["info"]) ["n"].ToString ());
			connectrequestbutton.Center = new CocosSharp.CCPoint (-connectrequestbutton.Frame.size.Width / 2, connectrequestbutton.Center.Y);
			connectrequestbutton.Hidden = false;
			connectrequestbutton.UserInteractionEnabled = true;
			DHView.Animate (1, () => {
				connectrequestbutton.Center = new CocosSharp.CCPoint (connectrequestbutton.Frame.size.Width / 2, connectrequestbutton.Center.Y);
			});
		}

		/// <summary>
		/// Reverses ShowPeerInviteRequest over 1 s, moving the button back past the left edge, and
		/// leaves Hidden as it is.
		/// </summary>
		private void HidePeerInviteRequest()
		{
			DHView.Animate (1, () => {
				connectrequestbutton.Center = new CocosSharp.CCPoint (-connectrequestbutton.Frame.size.Width / 2, connectrequestbutton.Center.Y);
			});
		}

		/// <summary>
		/// Shows or hides the connect button and moves the start button to make room. alreadyShown
		/// is read before the animation, so the 90-point shift and the 0.8 scale apply only when
		/// the state changes, not on every call.
		/// </summary>
		private void UpdateMPCButton()
		{
			var found = 0;
			var alreadyShown = connectButton.Alpha > 0;

			DHView.Animate (1, () => {
				if (found > 0) {
					connectButton.Alpha = 1;
					connectButton.Scale = 1;
					if (!alreadyShown) {
						startButton.Scale = 0.8f;
						startButton.Center = new CocosSharp.CCPoint (startButton.Center.X - 90, startButton.Center.Y);
					}
				} else {
					connectButton.Alpha = 0;
					connectButton.Scale = 0.5f;
					if (alreadyShown) {
						startButton.Scale = 1;
						startButton.Center = new CocosSharp.CCPoint (startButton.Center.X + 90, startButton.Center.Y);
					}
				}
			});
		}

		/// <summary>
		/// Adds the controls the constructor does not create: the reset button, the version label
		/// and the spinner. On the phone path it also wraps the title content in a scaled holder.
		/// It must run before Loading, DoneLoading or _pause, which use these fields.
		/// </summary>
		public void ViewDidLoad()
		{
			Utils.Log ("startviewcontroller viewdidload");

			resetButton = new DHButton ();
			View.AddSubview (resetButton);
			var resetbutton_img = DHImage.ImageNamed ("reset-house.png");
			resetButton.SetImageForState (resetbutton_img, UIControlState.Normal);
			// Places the button in the top-right corner, with x = root width - image width and y =
			// 0.
			resetButton.Frame = new CGRect (View.Bounds.size.Width - resetbutton_img.Size.Width, 0, resetbutton_img.Size.Width, resetbutton_img.Size.Height);
			// A touch-down only stamps resetDown, and the reload fires only on a release inside
			// the button.
			resetButton.AddTargetActionForControlEvents (ResetButtonDown, UIControlEvent.TouchDown);
			resetButton.AddTargetActionForControlEvents (Reload, UIControlEvent.TouchUpInside);

			// GetPackageInfo throws if the named package is not installed.
			String versionName = DHHouse.Activity.PackageManager.GetPackageInfo("com.brirovia.lite", 0).VersionName;
			DHLabel version = new DHLabel (new CGRect (0, 0, 100, 20));
			View.AddSubview (version);
			Utils.Log("setting version font");
			if (isPad ()) {
				Utils.Log("setting version color");
			}
			version.TextAlignment = CCTextAlignment.Right;

			if (isPad ()) {
				version.Center = new CocosSharp.CCPoint (60, 750);
			} else if(is4inch()){
				version.Center = new CocosSharp.CCPoint (1150, 680);
			} else {
				version.Center = new CocosSharp.CCPoint (1024 - 74, 680);
			}
			Utils.Log("setting version text");
			version.SetText (versionName);

			spinner = new DHImageView();
			DHImage spinnerimg = DHImage.ImageNamed("spinner.png");
			spinner.Image = spinnerimg;
			spinner.Frame = new CGRect(0, 0, spinnerimg.Size.Width, spinnerimg.Size.Height);
			View.AddSubview(spinner);
			// Keeps the start button drawn above the spinner that was just added.
			spinner.superview.BringSubviewToFront(startButton);

			DHButton adviewbutton = new DHButton();
			Utils.Log("setting warning");
			DHImage warningimg = DHImage.ImageNamed("warning.png");
			adviewbutton.SetImageForState(warningimg,UIControlState.Normal);
			adviewbutton.Center = new CocosSharp.CCPoint(220,60);
			adviewbutton.AddTargetActionForControlEvents(DollHouseViewController.ShowUpdateMessage,UIControlEvent.TouchUpInside);
			adviewbutton.Frame = new CGRect(500,20,warningimg.Size.Width,warningimg.Size.Height);

			adviewbutton.Center = new CocosSharp.CCPoint((float)(View.Bounds.size.Width / 2 + 33.5), adviewbutton.Center.Y);

			// Appview stays invisible until _start fades it in.
			Appview.Alpha = 0;
			View.BringSubviewToFront (Appview);
            Appview.Layer.ZPosition = 1000;

			DoAnimations();

			View.Center = new CocosSharp.CCPoint(440, 440);

			spinner.Alpha = 0;
			startButton.Alpha = 1;

            if (!isPad()) // only do this on iphone (for now)
            {
            // Phone-path block: blackout is a black cover that _start shows on 4-inch layouts and
            // _pause hides.
            blackout = new DHView (new CGRect (0, 0, 1500, 768));
			blackout.BackgroundColor = UIColor.BlackColor();
			blackout.Alpha = 0;
			blackout.UserInteractionEnabled = false;
			View.AddSubview(blackout);

			float amount = 0.46875f;
			float scaled = 1.5f;
			resetButton.Scale = scaled;

			if (is4inch ()) {
				resetButton.Center = new CocosSharp.CCPoint (resetButton.Center.X + 173, resetButton.Center.Y + 10);
				startButton.Center = new CocosSharp.CCPoint (startButton.Center.X + 153, startButton.Center.Y - 10);
			}

			phoneStartViewHolder = new DHView (new CGRect (0, 0, is4inch() ? 1211 : 1024, 768));
			scaled = amount;

            // Iterates a copy because moving each view into the holder can change View.subviews
            // during the loop.
            var copy = new CocosSharp.CCRawList<DHView>(View.subviews, false);
		    foreach (var v in copy) {
				if (v != Appview && v != connectrequestbutton) {
                    phoneStartViewHolder.AddSubview (v);
				}
			}
			View.AddSubview(phoneStartViewHolder);
			// The anchor lies outside the holder's bounds, so the scale set below shrinks the
			// title content toward that point.
			phoneStartViewHolder.Layer.AnchorPoint = new CocosSharp.CCPoint (1.067f, 1.09f);

			phoneStartViewHolder.Scale = scaled;

            connectrequestbutton.Scale = 0.75f;
			connectrequestbutton.Center = new CocosSharp.CCPoint(connectrequestbutton.Center.X, connectrequestbutton.Center.Y - 20);

			View.BringSubviewToFront(Appview);

            }

			// Runs after any phone-path moves, so Loading swaps the button for the spinner in the
			// same place.
			spinner.Center = startButton.Center;

		}


		/// <summary>
		/// Fetches a notice image only when Wi-Fi is on and joined to a network (NetworkId not -1),
		/// then shows it as a sprite that fades in at the bottom of the root. A failed download
		/// leaves imageBytes null and shows nothing, but the empty adView stays attached.
		/// </summary>
		private async void LoadAdvert ()
		{
			DHView adView = new DHView ();
			View.AddSubview (adView);
			var wifiManager = (WifiManager)DHHouse.Activity.GetSystemService("wifi");
			if(wifiManager.IsWifiEnabled)
			{
				var wifiInfo = wifiManager.ConnectionInfo;
				if (wifiInfo.NetworkId != -1)
				{
					WebClient webClient = new WebClient ();
					var advertURL = new Uri ("http://data.toyhouse.example/android-notice2.php" + DHHouse.GenerateURLparams ());
					byte [] imageBytes=null;
					try {
						imageBytes = await webClient.DownloadDataTaskAsync (advertURL);
					} catch (Exception) {
					}
					if (imageBytes != null) {
						var thisTexture = new CCTexture2D (imageBytes, CCSurfaceFormat.Color, false);
						var sprite = new CCSprite (thisTexture);
						sprite.FlipY = true;
						adView.AddChild (sprite);

						var actualScreenSize = DHHouse.GetAndroidScreenSize ();

						// Converts the screen width to root units; the frame's x is 512 - width/2,
						// so a 2048-wide screen at scale 2 gives a width of 1024 and x = 0.
						var width = actualScreenSize.Width / View.Superview.Scale;
						var height = sprite.ContentSize.Height;

						// y aligns the image's bottom with the parent's bottom, and off-pad it
						// sits 66 higher.
						adView.Frame = new CGRect (-width / 2 + 512, adView.superview.Bounds.size.Height - height - (isPad () ? 0 : 66), sprite.ContentSize.Width, height);
						adView.Alpha = 0;
						DHView.Animate (0.5, () => {
							adView.Alpha = 1;
						});
						Utils.Log ("advert = " + advertURL.ToString ());
					}
				}
			}
		}
		public void HouseReady()
		{
		}

		private void AcceptRequest()
		{
		}

		private void RejectRequest()
		{
			Utils.Log ("reject request");
			HidePeerInviteRequest();
		}

		/// <summary>
		/// Reset button handler: it sets NoTitleScreen on the house controller, then runs
		/// HardReset.
		/// </summary>
		public void Reload()
		{
			Utils.Log ("Tidy house pressed");
			DHHouse.Controller.NoTitleScreen = true;
			HardReset ();
		}

		/// <summary>
		/// Overload that ignores its float argument and runs the animated start.
		/// </summary>
		private void _start(float f)
		{
			Start ();
		}

		void ResetButtonDown()
		{
			resetDown = DateTime.Now;
		}

		/// <summary>
		/// Disables both buttons so no second press lands during the reset, stores force_reset as
		/// true, and asks Dhcontroller to reload, so Dhcontroller must be assigned beforehand.
		/// </summary>
		private void HardReset()
		{
			Utils.Log ("Hard Reset");
			resetButton.Enabled = false;
			startButton.Enabled = false;
			HouseReady ();
			Utils.SetBoolPref("force_reset", true);
			Dhcontroller.Reload(false);
		}

		private void ViewDidUnload()
		{
		}   
	}
}
