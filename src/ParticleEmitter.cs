/*
 * Spawns, moves and recycles ParticleView children under spriteBatchNode on a scheduled
 * UpdateParticles. StartAtParticle sets the particle type, cap, rate, source point and sound, and
 * Start schedules the update. Each frame updates every particle. Any particle outside Bounds is
 * reset, or removed when the emitter is over its cap, stopped, or the particle is of another type.
 * The frame then adds new particles by rate, unschedules itself once empty, and drives the parent
 * ObjectView's background sound at a volume of count divided by cap. Hold and Resume remember
 * whether the emitter was running.
 */
using System;
using System.Collections.Generic;
using CocosSharp;

namespace BriroVia
{
	public class  ParticleEmitter : DHView
	{
		protected int max_particles;
		protected float rate;
		/// <summary>
		/// This accumulates fractional rates. With rate 2.5 the frames spawn 3, then 2, then 3,
		/// which averages 2.5. With rate 0.5, one particle is spawned every other frame.
		/// </summary>
		protected float rate_counter;

		protected List<ParticleView> particles;

		protected bool stop;
		protected string Sound;
		protected Type ParticleClass;
		/// <summary>
		/// -1 means not held. 0 means held while stopped. 1 means held while running, or Start was
		/// called during the hold.
		/// </summary>
		protected int Resumestate;
    protected ObjectView parentObjectView;
	
  public readonly CCNode spriteBatchNode;
  public int Max_particles
		{
			get{ return max_particles; }
			set{ max_particles=value; }
		}

    public ObjectView ParentObjectView
    {
      get { return parentObjectView; }
      set { parentObjectView = value; }
    }

    public CCPoint Point{get;private set;}

		public ParticleEmitter(CGRect frame):base(frame)
		{
			ParentObjectView = null;
			this.Max_particles=0;
			this.rate=0;
			this.rate_counter=0;
			this.stop=true;
			this.Resumestate = -1;

			this.Layer.Bounds=this.Bounds;
			this.spriteBatchNode=new CCNode ();
			this.AddChild (spriteBatchNode);
			this.spriteBatchNode.Position = new CCPoint (-this.Bounds.Size.Width / 2, -this.Bounds.Size.Height / 2);

			this.spriteBatchNode.IsOpacityCascaded = true;
			this.IsOpacityCascaded = true;

			this.particles = new List<ParticleView> ();
		}

		// unused
		private void MPCinit()
		{
		}

    public void StartAtParticle(CCPoint start, Type particle, int max, float maxrate, String soundfile = null)
    {
      StartAtParticle (start,particle,max,maxrate,soundfile, null);
    }
		public void StartAtParticle(CCPoint start, Type particle, int max, float maxrate, String soundfile, ObjectView parent)
		{
		  // A null parent keeps the current parentObjectView.
		  if (parent != null && parent != parentObjectView) {
  			parentObjectView = parent;
  		}
			this.ParticleClass=particle;
			this.rate = maxrate;
			this.rate_counter = 0;
			this.Max_particles=max;
			this.Point = start;
			// A null soundfile keeps the previous sound.
			if (soundfile != null) {
				this.Sound = soundfile ?? ""; 
			}
		}

		public void Source(CCPoint newpoint)
		{
			if (this.Point.Equals (newpoint)) {
				return;
			}
			this.Point = newpoint;
		}

		public void Stop()
		{
			if (stop)
				return;
			stop = true;
		}

		public void Start()
		{
			// While the emitter is held, Start only marks it to resume later.
			if (Resumestate>-1) {
				Resumestate=1;
				return;
			}
			// An emitter that is already running returns here, so UpdateParticles is never
			// scheduled twice.
			if (!stop)
				return;
			stop = false;
			rate_counter = 0;
			this.Schedule (UpdateParticles);
		}

		public void Hold()
		{
			// Only the first Hold records the state. Later Holds keep it.
			if (Resumestate==-1) 
				Resumestate=stop?0:1;
			this.Stop ();
		}

		public void Resume()
		{
			if (Resumestate == 1)
			{
				// This is cleared before Start, because otherwise Start would only set it back to
				// 1 and return.
				Resumestate = -1;
				this.Start ();
			}
			Resumestate = -1;
		}

		public bool Stopped()
		{
			return stop;
		}

		public void JumpFrames(int frames)
		{
			for (int i=0; i < frames; i++) {
				// A timer of 0 is passed, and the ObjectView checks below can still skip each
				// step.
				UpdateParticles (0);
			}
		}

		public void UpdateParticles(float timer)
		{
			// An emitter placed inside an ObjectView adopts it as parent on its first update.
			if ((parentObjectView == null) && (Superview is ObjectView))
			{
				parentObjectView = (ObjectView)Superview; 
			}
			if (parentObjectView != null) {
				// A null RoomView yields true, so particles advance only while the room is
				// animating. If the room is not displayed, the parent is dropped and adopted again
				// from Superview later.
				if (!parentObjectView.RoomView?.Animating ??true) {
				  if( parentObjectView.RoomView == null || !DHHouse.Controller.IsDisplayingRoom(parentObjectView.RoomView.Room)){
								 parentObjectView = null;
					}
					return;
				}
			}
			if (spriteBatchNode.Children != null) {
				foreach (ParticleView pv in spriteBatchNode.Children) {
					pv.Update ();
					if (!CGRect.ContainsPoint (this.Bounds, pv.Position)) {
	          if( spriteBatchNode.Children.Count > max_particles || stop || pv.GetType() != this.ParticleClass)
						{
							particles.Add (pv);
						} 
						else
						{
							pv.Reset ();
						}
					}
				}
			}

			// Removal happens after the loop, because removing children while enumerating Children
			// would change the collection being iterated.
			foreach (var p in particles) {
				p.RemoveFromParent ();
			}
			particles.Clear ();

			rate_counter = rate_counter + rate;
			while (rate_counter > 0) {
				if (this.spriteBatchNode.ChildrenCount < this.Max_particles && stop == false) {
					ParticleView pv = (ParticleView)Activator.CreateInstance (this.ParticleClass, new object[] { Point, this });
					this.spriteBatchNode.AddChild (pv,0);
					pv.Reset ();
				}
				rate_counter--;
			}
      // The sound plays through the ObjectView the emitter sits in; without one it stays silent.
      var parent = Superview as ObjectView;

      // Once the emitter is empty it unschedules itself, and only Start schedules it again.
      if (this.spriteBatchNode.ChildrenCount == 0) {
				this.Unschedule (this.UpdateParticles);
				if (parent?.BackgroundSound != null) {
					parent.StopBackgroundSound();
				}
			} else if (parent != null) {
				if (parent.BackgroundSound == default(AVAudioPlayer)
					&& this.Sound != default(string)
					) {
          parent.PlayBackgroundSound (this.Sound);
				}
				if (this.Sound != default(string))
				{
					parent.BackgroundSound.Play ();
					// For example, 15 particles with a cap of 30 give a volume of 0.5.
					float newv = (float)this.spriteBatchNode.ChildrenCount / this.max_particles;
					if (newv != parent.BackgroundSound.Volume) {
						parent.BackgroundSound.Volume = newv;
					}
				}
			}
		}

		public override void RemoveFromSuperview()
		{
			this.Unschedule (this.UpdateParticles);
			base.RemoveFromSuperview ();
		}

		public RoomView RoomView()
		{
			// Walks up the Superview chain and returns the nearest RoomView, or null if there is
			// none.
			for (DHView v  = this; v != null; v = v.Superview) {
				if (v is BriroVia.RoomView) {
					return (RoomView)v;
				}
			}
			return null;
		}
		public void Freeze()
		{
			Hold ();
			// Hold only sets the stop flag, so unscheduling here also stops existing particles
			// from moving.
			Unschedule (this.UpdateParticles);
		}
		~ParticleEmitter()
		{
			this.UnscheduleAll ();
		}
	}
}
