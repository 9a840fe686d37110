/*
 * Lays out the items sitting in or on a holder object. Each static method takes the holder's
 * ObjectView and walks either its subviews or the DHObject list that GetObjectsOn returns for a
 * named slot. It writes item centres, scale, rotation, z position, touch enabling and image state.
 * Many methods set the model's Center and then call UpdatePosition to move the view, while others
 * set the view's Center directly. The stack layouts (Coneholder, Traystack, Platestack, Cupstack,
 * Forkstack) copy the slot list, drop items whose Moving flag is set, lay the rest out by index,
 * and make the last view laid out touchable. Several methods only forward to another one, such as
 * the food variants to Food1 and Bagshadow to Baghook.
 */
using System;
using CocosSharp;
using Claunia.PropertyList;
using ExtensionMethods;


namespace BriroVia
{

/// <summary>
/// Holds no state. Every member is a public static method that takes the holder's ObjectView and
/// rearranges what it holds.
/// </summary>
public class Holders
{

	/// <summary>
	/// Stacks the objects in the "cone" slot downward from y = 2. Each step depends on the state of
	/// the item above it: 5 after "eaten3", 8 after "eaten2" and 13 otherwise. For example, states
	/// [plain, eaten2, eaten3] give centres at y 2, -11 and -19.
	/// </summary>
	public static void Cone( ObjectView cone )
	{
		NSArray view_array;
        DHObject tobj = cone.Object;
        view_array = (NSArray)tobj.GetObjectsOn("cone");
		int i;
		float last_y;
		last_y = 0f;
		
		for(i=0; i<view_array.Count; i++)
		{
            DHObject obj = (DHObject)view_array[i];
            ObjectView view = cone.FindObjectView( obj );


            // X is fixed at 13. The y value is 2 minus the total height stepped so far, so last_y
            // must be advanced after this line and not before it.
            obj.Center = new CCPoint(13f, 2f-last_y);
			if( obj.State.IsEqualToString("eaten3") )
			{
				last_y += 5f;
			}
			else if( obj.State.IsEqualToString("eaten2") )
			{
				last_y += 8f;
			}
			else
			{
				last_y += 13f;
			}

            view.Center = obj.Center;
			// ZPosition grows with the index, and BringSubviewToFront also reorders the siblings,
			// so later entries in the slot draw above earlier ones.
			view.Layer.ZPosition = i*10;
        	view.Superview.BringSubviewToFront(view);
		}
	}  

	/// <summary>
	/// Hides and disables touch on any held item whose state is "proto". The scale is halved on
	/// hidden and visible items alike.
	/// </summary>
	public static void Gumball( ObjectView holder )
	{
		foreach( var subview in holder.Subviews )
		{
			ObjectView view;
			view = (ObjectView)subview;
			
			if( subview != null )
			{
				if( view.Object.State.IsEqualToString("proto") )
				{
					view.Hidden = true;
					view.UserInteractionEnabled = false;
				}
				view.Scale = 0.5f;
			}
		}
	}

	/// <summary>
	/// Children whose Moving flag is set are skipped, so an item being dragged is not snapped back
	/// to (30, 36).
	/// </summary>
	public static void Toiletroll( ObjectView holder )
	{
        foreach (ObjectView child in holder.Subviews)
        {
            if (child != null && !child.Object.Moving)
			{
                child.Center = new CCPoint(30, 36);
                child.Object.Center = child.Center;
                // The position state is set before UpdateImage so that the refreshed image
                // reflects "invisible".
                child.Object.Position_state = "invisible";
                child.UpdateImage();
            }
        }
	}
        
	public static void Coneholder( ObjectView coneholder )
	{
		// A copy is taken so that moving cones can be removed from it while the foreach below
		// iterates the slot list itself.
		NSArray view_array = ((NSArray)coneholder.Object.GetObjectsOn("coneholder")).Copy();

        foreach( DHObject con in (NSArray)coneholder.Object.GetObjectsOn("coneholder") )
        {
            if( con.Moving )
            {
                view_array.Remove(con);
            }
        }
        // With nothing left to lay out, the method returns, and the touch re-enabling at the end
        // is skipped.
        if( view_array.Count == 0 )
        {
            return;
        }
		ObjectView view = null;
        // The local is true when the holder's "conestack" flag is off. In that case every entry
        // from index 0 is laid out and y is lowered by 7. When the flag is on, entry 0 is left
        // alone.
        bool conestack = ! coneholder.Object.Bool("conestack");
        for( int i = conestack ? 0 : 1; i<view_array.Count; i++ )
		{
			DHObject obj;
			obj = (DHObject)view_array[i];
			view = coneholder.FindObjectView( obj );
            // Example with the flag off and three cones: y = 20 - 7 - 7i gives 13, 6 and -1. With
            // the flag on, entries 1 and 2 land at 13 and 6.
            obj.Center = new CCPoint(14f, i*-7+20 - (conestack ? 7 : 0));
            // When more than one item is laid out (more than two counting the skipped first
            // entry), the view centre is set straight from the model. Otherwise UpdatePosition
            // derives it.
            if (view_array.Count > (conestack ? 1 : 2) )
			{
				view.Center = obj.Center;
			}
			else
			{
				view.UpdatePosition();
			}
			// Z falls by 10 per index from 200, and each view is then sent to the back, so later
			// entries sit behind earlier ones.
			view.Layer.ZPosition = 200-i*10;
			view.UserInteractionEnabled = false;
			obj.State ="stacked";
			view.UpdateImage();
			view.Superview.SendSubviewToBack(view);
		}
		// The last view laid out gets touch back and loses its "stacked" state, so it shows its
		// normal image.
		if( view != null )
		{
			view.UserInteractionEnabled = true;
			view.Object.State = "";
			view.UpdateImage();
		}
	}

	/// <summary>
	/// Follows the same filter-copy-layout pattern as Coneholder for the "traystack" slot. X is
	/// fixed at 50, y drops 7 per index (shifted a further 7 when the flag is off), z rises with
	/// the index, and items take the "lefter" state.
	/// </summary>
	public static void Traystack( ObjectView trayholder )
	{
		NSArray view_array = ((NSArray)trayholder.Object.GetObjectsOn("traystack")).Copy();

        foreach (DHObject tray in (NSArray)trayholder.Object.GetObjectsOn("traystack"))
        {
            if (tray.Moving)
            {
                view_array.Remove(tray);
            }
        }
        if( view_array.Count == 0 )
        {
            return;
        }
		ObjectView view = null;
        // The local keeps the name conestack, but here it is true when the holder's "traystack"
        // flag is off. As in Coneholder, this decides whether entry 0 is laid out.
        bool conestack = ! trayholder.Object.Bool("traystack");
        for (int i = conestack ? 0 : 1; i < view_array.Count; i++)
		{
            DHObject obj = (DHObject)view_array[i];
            view = trayholder.FindObjectView( obj );

            obj.Center = new CCPoint(50, i * -7 - (conestack ? 7 : 0));
            view.UpdatePosition();
			view.Layer.ZPosition = i*10;
			view.UserInteractionEnabled = false;
			obj.State ="lefter";
			view.UpdateImage();
			view.Superview.SendSubviewToBack(view);
		}

        // A tray stack down to its first tray has none laid out to take touches.
        if (view != null)
            view.UserInteractionEnabled = true;
	}

	/// <summary>
	/// Stacks the plates in the "platestack" slot 4 units apart going down. Plates moving under a
	/// drag are left out.
	/// </summary>
	public static void Platestack( ObjectView plateholder )
	{
		NSArray view_array = ((NSArray)plateholder.Object.GetObjectsOn("platestack")).Copy();

		foreach( DHObject plate in (NSArray)plateholder.Object.GetObjectsOn("platestack") )
        {
            if( plate.Moving )
            {
                view_array.Remove(plate);
            }
        }
        if( view_array.Count == 0 )
        {
            return;
        }
		ObjectView view = null;
		
		for(int i=0; i<view_array.Count; i++ )
		{
			DHObject obj;
			obj = (DHObject)view_array[i];
			view = plateholder.FindObjectView( obj );
			// X is re-randomised only when a plate's y is not already at its slot. Laying out an
			// unchanged stack again therefore keeps each plate's earlier x jitter.
			if( obj.Center.Y != i*-4 )
			{
                // The modulo of arc4random gives 0 to 2, so x falls between 28 and 30.
                obj.Center = new CCPoint(28+Utils.arc4random()%3, i*-4);
			}
            view.UpdatePosition();
			view.Layer.ZPosition = i*10;
			view.UserInteractionEnabled = false;
						
			view.Superview.SendSubviewToBack(view);
		}
		
		// The empty case returned earlier, so the loop ran at least once. This enables touch on
		// the last plate laid out.
		view.UserInteractionEnabled = true;
	}

	/// <summary>
	/// Lays out the "cupstack" slot like Platestack but with a fixed x of 28 and each cup turned
	/// upside down by a 180-degree rotation.
	/// </summary>
	public static void Cupstack( ObjectView cupholder )
	{
		NSArray view_array = ((NSArray)cupholder.Object.GetObjectsOn("cupstack")).Copy();

		foreach( DHObject cup in (NSArray)cupholder.Object.GetObjectsOn("cupstack") )
        {
            if( cup.Moving )
            {
                view_array.Remove(cup);
            }
        }
        if( view_array.Count == 0 )
        {
            return;
        }
		ObjectView view = null;
		
		for(int i=0; i<view_array.Count; i++ )
		{
			DHObject obj;
			obj = (DHObject)view_array[i];
			view = cupholder.FindObjectView( obj );
            obj.Center = new CCPoint(28, i*-4);
            view.UpdatePosition();
			view.Layer.ZPosition = i*10;
			view.UserInteractionEnabled = false;
						
			view.Superview.SendSubviewToBack(view);
			view.Rotation = 180;
		}
		
		view.UserInteractionEnabled = true;
	}

    /// <summary>
    /// Fans the forks in the "forkstack" slot around the holder's middle with random offsets and
    /// tilt. Unlike the other stacks, it does not disable touch on each fork.
    /// </summary>
    public static void Forkstack(ObjectView forkholder)
    {
        NSArray view_array = ((NSArray)forkholder.Object.GetObjectsOn("forkstack")).Copy();

        foreach (DHObject fork in (NSArray)forkholder.Object.GetObjectsOn("forkstack"))
        {
            if (fork.Moving)
            {
                view_array.Remove(fork);
            }
        }
        if (view_array.Count == 0)
        {
            return;
        }
        ObjectView view = null;

        for (int i = 0; i < view_array.Count; i++)
        {
            DHObject obj;
            obj = (DHObject)view_array[i];
            view = forkholder.FindObjectView(obj);
            // The x jitter is 0 to 4 minus 2, which is -2 to +2 around width/2. Y is 25 minus 0 to
            // 6, which is 19 to 25.
            obj.Center = new CCPoint(forkholder.Object.Width / 2 + Utils.arc4random() % 5 - 2, 25-Utils.arc4random() % 7);
            // The anchor point is set high on the fork, so the random rotation below pivots near
            // that point rather than at the centre.
            view.Layer.AnchorPoint = new CCPoint(0.5f,0.8f);
            view.UpdatePosition();
            view.Layer.ZPosition = i*10;
            // This gives a tilt from -15 to 14 degrees.
            view.Rotation = Utils.arc4random() % 30 - 15f;
        }
        view.UserInteractionEnabled = true;
    }
    
	/// <summary>
	/// Lays out the "cupholder" slot from index 1, skipping entry 0 and returning when there is no
	/// second entry. Placed cups step up by 5.
	/// </summary>
	public static void Cupholder( ObjectView cupholder )
	{
		NSArray view_array;
        DHObject tobj = cupholder.Object;
        view_array = (NSArray)tobj.GetObjectsOn("cupholder");
        if (view_array.Count < 2)
        {
            return;
        }
		int i;
		int last_i;
		// last_i counts only the cups that are actually placed, so a moving cup leaves no gap. For
		// entries [a, b, c moving, d], b lands at y 5 with z 210 and d at y 10 with z 220.
		last_i = 1;
		ObjectView view = null;
		for(i=1; i<view_array.Count; i++ )
		{
            DHObject obj = (DHObject)view_array[i];
            if (!obj.Moving)
            {
                view = cupholder.FindObjectView(obj);
                obj.Center = new CCPoint(12, last_i * 5);
                view.Center = obj.Center;
                view.Layer.ZPosition = 200 + last_i * 10;
                view.UserInteractionEnabled = false;
                last_i++;
            }
        }
		if( view != null )
		{
			view.UserInteractionEnabled = true;
		}
	}  

	/// <summary>
	/// Depth-sorts conveyor items by the model's Center.Y plus half its height. For example, a
	/// centre y of 40 and a height of 30 give a z of 55, so items further along that axis draw
	/// above.
	/// </summary>
	public static void Conveyer( ObjectView conveyer )
	{
		foreach( var view in conveyer.Subviews )
		{
			ObjectView child;
			child = view as ObjectView;
			if( child != null )
			{                
                child.Layer.ZPosition = (int)(child.Object.Center.Y + child.Object.Height / 2); 
			}
		}
	} 

	/// <summary>
	/// Only children listed in the holding's "bucket" slot are arranged. They share one spot and
	/// fan out at rotations -19, 1, 21 and so on, in subview order.
	/// </summary>
	public static void Bucket( ObjectView bucket )
	{
		float rot = -19f;
		foreach( var view in bucket.Subviews )
		{
			ObjectView child;
			child = view as ObjectView;
            if ((child != null) && ((NSArray)bucket.Object.Holding.ObjectForKey("bucket")).Contains(child.Object))
            {
                child.Object.Center = new CCPoint(bucket.Object.Width/2+3, 0);
                // Only the item that takes the 1-degree tilt, which is the second one arranged, is
                // raised to z 10. The others stay at 0.
                if (rot == 1f)
                {
                    child.Layer.ZPosition = 10;
                }
                else
                {
                    child.Layer.ZPosition = 0;
                }
                // An item already tilted keeps its rotation, but rot still advances, so the next
                // item's angle does not shift.
                if (child.Rotation == 0)
                {
                    child.Rotation = rot;
                }

                rot += 20f;
            }
		}
	}  

    /// <summary>
    /// Children in the holding's "cribholder" slot get a fixed spot, scale, tilt and z. The model
    /// centre is synced from the view.
    /// </summary>
    public static void Cribholder(ObjectView crib)
    {
        foreach (var view in crib.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if ((child != null) && ((NSArray)crib.Object.Holding.ObjectForKey("cribholder")).Contains(child.Object))
            {
                child.Center = new CCPoint(84, 23);
                child.Object.Center = child.Center;
                child.Scale = 0.8f;
                child.Rotation = 10;
                child.Layer.ZPosition = 1;
            }
        }
    }

    /// <summary>
    /// This works like Cribholder but for the "cribshelf" slot, with its own spot, a near-full
    /// scale and a 5-degree tilt.
    /// </summary>
    public static void Cribshelf(ObjectView crib)
    {
        foreach (var view in crib.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if ((child != null) && ((NSArray)crib.Object.Holding.ObjectForKey("cribshelf")).Contains(child.Object))
            {
                child.Center = new CCPoint(84, 110);
                child.Object.Center = child.Center;
                child.Scale = 0.97f;
                child.Layer.ZPosition = 1;
                child.Rotation = 5f;
            }
        }
    }

    /// <summary>
    /// Stashed children are hidden and moved far off to (3000, 3000) in both the view and the
    /// model, so they do not show or overlap anything.
    /// </summary>
    public static void Stash(ObjectView bucket)
    {
        foreach (var view in bucket.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if ((child != null) && ((NSArray)bucket.Object.Holding.ObjectForKey("stash")).Contains(child.Object))
            {
                child.Hidden = true;
                child.Center = new CCPoint(3000, 3000);
                child.Object.Center = child.Center;
            }
        }
    }

    /// <summary>
    /// Delegates so that a shadow holder lays out exactly as a bag hook does.
    /// </summary>
    public static void Bagshadow(ObjectView shadow)
    {
        Baghook(shadow);
    }

    /// <summary>
    /// Every child is scaled to 0.9 and pinned at (9, 47). The "bag shadow" child fades in or out
    /// depending on whether anything hangs in the "baghook" slot.
    /// </summary>
    public static void Baghook(ObjectView hook)
    {
        NSArray bags = (NSArray)hook.Object.GetObjectsOn("baghook");

        bool att = (bags.Count > 0);
        bool briefcase = false;
        // Only the first hung object is checked, and a briefcase there picks the shadow's
        // "briefcase" image state.
        if (att && ((DHObject)bags[0]).IsType("briefcase"))
        {
            briefcase = true;
        }

        foreach (var ctr in hook.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Scale = 0.9f;
                child.Object.Center = new CCPoint(9, 47);
                child.UpdatePosition();

                if (child.Object.Name.IsEqualToString("bag shadow"))
                {
                    // The shadow stays at z 0 while every other child takes z 1, so the bag draws
                    // above its shadow.
                    child.Layer.ZPosition = 0;

                    if (att)
                    {
                        child.Object.Position_state = briefcase ? "briefcase" : "";
                        child.UpdateImage();

                        // The shadow fades in over half a second when something hangs on the hook
                        // and fades out over a tenth of a second otherwise.
                        DHView.Animate(0.5, () => {
                            child.Alpha = 1;
                        });
                    }
                    else
                    {
                        DHView.Animate(0.1, () => {
                            child.Alpha = 0;
                        });
                    }
                }
                else
                {
                    child.Layer.ZPosition = 1;
                }
            }
        }
    }

    /// <summary>
    /// Centres each child horizontally and hangs it below the hook. The y value is half the child's
    /// height plus half the hook's, so a hook 40 high and a child 60 high give y 50. School bags
    /// are raised to z 10.
    /// </summary>
    public static void Hook(ObjectView hook)
    {
        foreach (var ctr in hook.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(hook.Object.Width / 2, child.Object.Height / 2 + hook.Object.Height / 2);
                child.UpdatePosition();

                if (child.Object.IsType("school bag"))
                {
                    child.Layer.ZPosition = 10;
                }
                else
                {
                    child.Layer.ZPosition = 1;
                }
            }
        }
    }

    /// <summary>
    /// Piles inbox items 3 units apart in subview order, at y 35, 32, 29 and so on, each drawn with
    /// its "inbox" image.
    /// </summary>
    public static void Inbox(ObjectView inbox)
    {
        int offy = 0;
        foreach (var ctr in inbox.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Position_state = "inbox";
                child.UpdateImage();
                child.Object.Center = new CCPoint(38, 35-(offy));
                child.UpdatePosition();
                offy += 3;
            }
        }
    }

    /// <summary>
    /// Every docked child takes the "docked" image and the fixed offset (15, -11).
    /// </summary>
    public static void Phonedock(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Position_state = "docked";
                child.UpdateImage();
                child.Object.Center = new CCPoint(15, -11);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Places each child at the fixed pour spot (52, 55).
    /// </summary>
    public static void Coffeepot(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(52, 55);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Aligns each child's top with the top of the dock, allowing for the 0.8 scale stored under
    /// "scale". A dock 100 high and a child 50 high give y = 100 - 20 = 80. The model's Hidden flag
    /// is set as well.
    /// </summary>
    public static void Vend(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(dock.Object.Width / 2, dock.Object.Height - child.Object.Height / 2 * 0.8f);
                child.UpdatePosition();
                child.Object.Hidden = true;
                child.Object.ValueValue("scale", 0.8f);
            }
        }
    }

    /// <summary>
    /// Turns every child in the vending bucket on its side.
    /// </summary>
    public static void Vendbucket(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Rotation = 90;
            }
        }
    }

    /// <summary>
    /// Switches each file to its "onwall" image, centres it horizontally and sets y to half its own
    /// height at 0.9 scale.
    /// </summary>
    public static void Fileholder(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Position_state = "onwall";
                child.UpdateImage();
                child.Object.Center = new CCPoint(dock.Object.Width / 2, child.Object.Height / 2 + 0);
                child.Scale = 0.9f;
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Only "patient file" items move. They keep their x and drop to y 35.
    /// </summary>
    public static void Fileonbed(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if ((child != null) && child.Object.IsType("patient file"))
            {
                child.Object.Center = new CCPoint(child.Object.Center.X, 35);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Scatters bags from the dock's centre by a random 0 to 19 in x and 0 to 11 in y, so several
    /// bags do not stack exactly.
    /// </summary>
    public static void Carbags(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(dock.Object.Width / 2 + Utils.arc4random() % 20, dock.Object.Height / 2 + Utils.arc4random() % 12);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Centres every child on the dock.
    /// </summary>
    public static void Default(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(dock.Object.Width / 2, dock.Object.Height / 2);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Works like Default but puts each child at z -100 so it draws behind the dock's other
    /// content.
    /// </summary>
    public static void Defaultbehind(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(dock.Object.Width / 2, dock.Object.Height / 2);
                child.UpdatePosition();
                child.Layer.ZPosition = -100;
            }
        }
    }

    /// <summary>
    /// Centres horizontally and pins each child low, at y 5.
    /// </summary>
    public static void Helium(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(dock.Object.Width / 2, 5);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Puts each child at the holder's origin.
    /// </summary>
    public static void Pump_holder(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(0, 0);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// The model centre and "onhook" image are set first, and then the view centre is copied
    /// directly without UpdatePosition.
    /// </summary>
    public static void Phone_holder(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(18, 23);
                child.Object.Position_state = "onhook";
                child.UpdateImage();
                child.Center = child.Object.Center;
            }
        }
    }

    /// <summary>
    /// Follows the same on-hook pattern as Phone_holder, at (25, 50).
    /// </summary>
    public static void Payphone(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(25, 50);
                child.Object.Position_state = "onhook";
                child.UpdateImage();
                child.Center = child.Object.Center;
            }
        }
    }


    /// <summary>
    /// Puts each child at the holder's origin, as Pump_holder does.
    /// </summary>
    public static void Fuel_tank(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(0, 0);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Places each child at the fixed spot (10, 35).
    /// </summary>
    public static void Stethoscope_holder(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(10, 35);
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Positions the person in the bed by person type and bed side. The y offset is 70 by default,
    /// 15 for "baby" and 40 for "boy" or "girl".
    /// </summary>
    public static void Hospitalbed(ObjectView bed)
    {
        foreach (var ctr in bed.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                // for sitting up adjustments
                int offy = 70;
                int offx = 0;
                // A bed flagged "right" moves the person 26 further left, and any "bedoffset"
                // value is subtracted too. For a bed 200 by 100 flagged right, with a bedoffset of
                // 4 and a boy, the centre is (100 + 16 - 30, 50 + 40 - 10) = (86, 80).
                if (bed.Object.Bool("right"))
                {
                    offx = -26;
                }
                offx -= (int)bed.Object.Value("bedoffset");
                if (child.Object.PersonType.IsEqualToString("baby"))
                {
                    offy = 15;
                }
                if (child.Object.PersonType.IsEqualToString("boy"))
                {
                    offy = 40;
                }
                if (child.Object.PersonType.IsEqualToString("girl"))
                {
                    offy = 40;
                }
                child.Object.Center = new CCPoint(bed.Object.Width / 2 + 16 + offx, bed.Object.Height / 2 + offy - 10);
                child.Scale = 0.8f;
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Uses the same type-based y offsets as Hospitalbed, but with no side or bedoffset adjustment,
    /// an x shift of +6 and a scale of 0.9.
    /// </summary>
    public static void Hospitalroombed(ObjectView bed)
    {
        foreach (var ctr in bed.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                // for sitting up adjustments
                int offy = 70;
                int offx = 0;
                if (child.Object.PersonType.IsEqualToString("baby"))
                {
                    offy = 15;
                }
                if (child.Object.PersonType.IsEqualToString("boy"))
                {
                    offy = 40;
                }
                if (child.Object.PersonType.IsEqualToString("girl"))
                {
                    offy = 40;
                }
                child.Object.Center = new CCPoint(bed.Object.Width / 2 + 6 + offx, bed.Object.Height / 2 + offy - 10);
                child.Scale = 0.9f;
                child.UpdatePosition();
            }
        }
    }


    /// <summary>
    /// Sinks each item to (0, 20) and swaps in its "inmixer" image.
    /// </summary>
    public static void Mixerbowl(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(0, 20);
                child.UpdatePosition();
                child.Object.Position_state = "inmixer";
                child.UpdateImage();
            }
        }
    }

    /// <summary>
    /// Places each child at the same fixed spot as Stethoscope_holder.
    /// </summary>
    public static void Otoscope_holder(ObjectView dock)
    {
        foreach (var ctr in dock.Subviews)
        {
            ObjectView child;
            child = (ObjectView)ctr;
            if (child != null)
            {
                child.Object.Center = new CCPoint(10, 35);
                child.UpdatePosition();
            }
        }
    }

    public static void Stethoscope_cable(ObjectView stethoscope)
    {
        // hide bendy cable if ear picks up
        foreach (var view in stethoscope.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                // Moving the children 500 below in both the model and the view takes them out of
                // sight without hiding them.
                child.Object.Center = new CCPoint(0, -500f);
                child.Center = child.Object.Center;
            }
        }
    }

    /// <summary>
    /// Swaps in a separate image state when the item is held at the head by a "mummy" person type.
    /// </summary>
    public static void Stethoscope(ObjectView stethoscope)
    {
        if (stethoscope.Object.Position_state.IsEqualToString("held_head") && stethoscope.Object.held_by.PersonType.IsEqualToString("mummy"))
        {
            stethoscope.Object.Position_state = "held_head_mummy";
            stethoscope.UpdateImage();
        }
    }

    /// <summary>
    /// Drops items onto the drawer surface at 0.8 scale and clamps them horizontally. Subviews that
    /// are not ObjectViews are raised to z 100 so they draw above the items at z 1.
    /// </summary>
    public static void Principaldrawer(ObjectView surface)
    {
        foreach (var view in surface.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                DHView.Animate(0.1, () => {
                    child.Scale = 0.8f;
                });
                // Y is half the frame height plus a random 0 to 4. X stays as it is until the
                // clamps below.
                child.Object.Center = new CCPoint(child.Object.Center.X, child.Frame.size.Height / 2 + Utils.arc4random() % 5);
                // The view's centre is converted into surface coordinates so its edges can be
                // tested against the surface's width.
                CCPoint point = surface.ConvertPointFromView(child.Center, child.Superview);
                if (point.X - child.Frame.size.Width / 2 < 0)
                {
                    child.Object.Center = new CCPoint(child.Frame.size.Width / 2, child.Object.Center.Y);
                }
                // The right limit is 15 short of the surface width. An item poking past it is
                // pulled back so that its right edge sits there.
                if (point.X + child.Frame.size.Width / 2 > surface.Object.Width - 15)
                {
                    child.Object.Center = new CCPoint(surface.Object.Width - 15 - child.Frame.size.Width / 2, child.Object.Center.Y);
                }
                child.UpdatePosition();
                child.Layer.ZPosition = 1;
            }
            else
            {
                view.Layer.ZPosition = 100;
            }
        }
    }

    /// <summary>
    /// Clears each item's image state, scales it to 0.8 and seats it on the locker surface, then
    /// clamps it inside the surface's width.
    /// </summary>
    public static void Lockersurface(ObjectView surface)
    {
        foreach (var view in surface.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Object.Position_state = "";
                child.UpdateImage();
                DHView.Animate(0.1, () => {
                    child.Scale = 0.8f;
                });
                // Y is the surface height minus half the scaled item height plus the item's
                // "yoffset". A surface 120 high and an item 60 high give 120 - 24 = 96 before the
                // offset.
                child.Object.Center = new CCPoint(child.Object.Center.X, surface.Object.Height - (child.Object.Height * 0.8f) / 2 + child.Object.Value("yoffset"));
                CCPoint point = surface.ConvertPointFromView(child.Center, child.Superview);
                if (point.X - child.Frame.size.Width / 2 < 0)
                {
                    child.Object.Center = new CCPoint(child.Frame.Size.Width / 2, child.Object.Center.Y);
                }
                if (point.X + child.Frame.Size.Width / 2 > surface.Object.Width)
                {
                    child.Object.Center = new CCPoint(surface.Object.Width - child.Frame.Size.Width / 2, child.Object.Center.Y);
                }
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Drops any child whose "seat" is "right" from the cabin view and puts the others at (150,
    /// 80).
    /// </summary>
    public static void Cabinseats(ObjectView cabin)
    {
        foreach (var view in cabin.Subviews)
        {
            if (view is ObjectView)
            {
                ObjectView child = view as ObjectView;
                if (child.Object.String("seat").IsEqualToString("right"))
                {
                    child.RemoveFromSuperview();
                }
                else
                {
                    child.Object.Center = new CCPoint(150, 80);
                }
                child.Center = child.Object.Center;
            }

        }
    }

    /// <summary>
    /// Runs Bandage for each bandage-type subview of a person view.
    /// </summary>
    public static void Bandages(ObjectView person)
    {
        foreach (var view in person.Subviews)
        {
            if (view is ObjectView && ((ObjectView)view).Object.IsType("bandage"))
            {
                Bandage(view as ObjectView);
            }
        }
    }

    /// <summary>
    /// Shows the bandage and, when a person holds it, places it on the head or an arm according to
    /// its "bandageon" string and the person's pose and type.
    /// </summary>
    public static void Bandage(ObjectView bandage)
    {
        bandage.Hidden = false;
        if (!bandage.Object.held)
        {
            return;
        }

        // When a non-person holds the bandage, only its image state is cleared and it is otherwise
        // left as it is.
        if (!bandage.Object.held_by.IsType("person"))
        {
            bandage.Object.Position_state = "";
            bandage.UpdateImage();
            return;
        }
        bandage.Scale = 1;
        bandage.Layer.ZPosition = 0;
        // Z is set to 0 and the bandage is sent to the back, so it draws behind the holder's other
        // subviews.
        bandage.superview.SendSubviewToBack(bandage);

        // These saved values let the fetcher path below restore the model after the view has been
        // placed. The view shows the arm placement while the model keeps its earlier centre and
        // state.
        CCPoint orig_pos = bandage.Object.Center;
        string orig_state = bandage.Object.Position_state.Copy();

        bool fetcher = (bandage.ForFetcher);

        if (fetcher)
        {
            // The fetcher treatment is dropped when the bandage has a wheelchair holder, so it is
            // placed by the person's own pose.
            if (bandage.Object.GetHolderOfType("wheelchair") != null)
            {
                fetcher = false;
            }
        }
        DHObject person = bandage.Object.held_by;
        if (bandage.Object.String("bandageon").IsEqualToString("head"))
        {
            // A head bandage centres on the person's "head" rect, shifted by (3, 30).
            bandage.Object.Center = new CCPoint(CGRect.GetMidX(person.GetRectFor("head").CGRectValue()) + 3, CGRect.GetMidY(person.GetRectFor("head").CGRectValue()) + 30);
            bandage.Object.Position_state = "onhead";
            bandage.Center = bandage.Object.Center;
            bandage.UpdateImage();
            // A person in the "sleep" or "sleephover" state hides a head bandage.
            if (person.Position_state.IsEqualToString("sleep") || person.Position_state.IsEqualToString("sleephover"))
            {
                bandage.Hidden = true;
            }
            return;
        }

        string child_type = person.PersonType;
        if (bandage.Object.String("bandageon").IsEqualToString("leftarm"))
        {
            // The standing layout covers fetchers and a pose that is null, "moving", empty or
            // "held". The image state is built from the person type, for example
            // "boy-arm-left-stand".
            if (fetcher || person.Position_state == null || person.Position_state.IsEqualToString("moving") || person.Position_state.IsEqualToString("") || person.Position_state.IsEqualToString("held"))
            {
                bandage.Object.Position_state = child_type + "-arm-left-stand";
                bandage.UpdateImage();

                // For person types other than these four, the model centre keeps its previous
                // value.
                if (child_type.IsEqualToString("mummy"))
                {
                    bandage.Object.Center = new CCPoint(33, 119);
                }
                else if (child_type.IsEqualToString("daddy"))
                {
                    bandage.Object.Center = new CCPoint(38, 129);
                }
                else if (child_type.IsEqualToString("boy"))
                {
                    bandage.Object.Center = new CCPoint(34, 120);
                }
                else if (child_type.IsEqualToString("girl"))
                {
                    bandage.Object.Center = new CCPoint(33, 103);
                }
            }
            else if (person.Position_state.IsEqualToString("sitting-left"))
            {
                bandage.Object.Position_state = child_type + "-arm-left-sit";
                bandage.UpdateImage();

                if (child_type.IsEqualToString("mummy"))
                {
                    bandage.Object.Center = new CCPoint(52, 121);
                }
                else if (child_type.IsEqualToString("daddy"))
                {
                    bandage.Object.Center = new CCPoint(49, 131);
                }
                else if (child_type.IsEqualToString("boy"))
                {
                    bandage.Object.Center = new CCPoint(37, 117);
                }
                else if (child_type.IsEqualToString("girl"))
                {
                    bandage.Object.Center = new CCPoint(32, 107);
                }
            }
            else if (person.Position_state.IsEqualToString("sitting-right"))
            {
                // A left-arm bandage on a person sitting to the right uses the right-arm sit image
                // mirrored with ScaleX -1. Its x is measured back from the person's width.
                bandage.Object.Position_state = child_type + "-arm-right-sit";
                bandage.UpdateImage();
                // The running scale animation is cancelled first so that it does not undo the
                // mirroring.
                bandage.CancelScaleAnim();
                bandage.ScaleX = -1;

                if (child_type.IsEqualToString("mummy"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 151, 135);
                }
                else if (child_type.IsEqualToString("daddy"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 160, 140);
                }
                else if (child_type.IsEqualToString("boy"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 107, 124);
                }
                else if (child_type.IsEqualToString("girl"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 107, 114);
                }
            }
            else // don't show for any other positions (e.g. behind car seat)
            {
                // Other poses hide the bandage, but the view centre is still synced below.
                bandage.Hidden = true;
            }

            bandage.Center = bandage.Object.Center;
            if (fetcher)
            {
                bandage.Object.Center = orig_pos;
                bandage.Object.Position_state = orig_state;
            }
        }
        else if (bandage.Object.String("bandageon").IsEqualToString("rightarm"))
        {
            // Follows the same pose tests as the left arm, with right-arm images and offsets.
            if (fetcher || person.Position_state == null || person.Position_state.IsEqualToString("moving") || person.Position_state.IsEqualToString("") || person.Position_state.IsEqualToString("held"))
            {
                bandage.Object.Position_state = child_type + "-arm-right-stand";
                bandage.UpdateImage();

                if (child_type.IsEqualToString("mummy"))
                {
                    bandage.Object.Center = new CCPoint(138, 123);
                }
                else if (child_type.IsEqualToString("daddy"))
                {
                    bandage.Object.Center = new CCPoint(152, 127);
                }
                else if (child_type.IsEqualToString("boy"))
                {
                    bandage.Object.Center = new CCPoint(113, 117);
                }
                else if (child_type.IsEqualToString("girl"))
                {
                    bandage.Object.Center = new CCPoint(116, 102);
                }

            }
            else if (person.Position_state.IsEqualToString("sitting-left"))
            {
                bandage.Object.Position_state = child_type + "-arm-right-sit";
                bandage.UpdateImage();

                if (child_type.IsEqualToString("mummy"))
                {
                    bandage.Object.Center = new CCPoint(148, 135);
                }
                else if (child_type.IsEqualToString("daddy"))
                {
                    bandage.Object.Center = new CCPoint(158, 139);
                }
                else if (child_type.IsEqualToString("boy"))
                {
                    bandage.Object.Center = new CCPoint(106, 123);
                }
                else if (child_type.IsEqualToString("girl"))
                {
                    bandage.Object.Center = new CCPoint(106, 112);
                }
            }
            else if (person.Position_state.IsEqualToString("sitting-right"))
            {
                // This is the mirror case of the left arm: the left-arm sit image is flipped and
                // measured from the person's width.
                bandage.Object.Position_state = child_type + "-arm-left-sit";
                bandage.CancelScaleAnim();
                bandage.ScaleX = -1;
                bandage.UpdateImage();

                if (child_type.IsEqualToString("mummy"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 55, 121);
                }
                else if (child_type.IsEqualToString("daddy"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 50, 131);
                }
                else if (child_type.IsEqualToString("boy"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 36, 118);
                }
                else if (child_type.IsEqualToString("girl"))
                {
                    bandage.Object.Center = new CCPoint(person.Width - 31, 108);
                }
            }
            else // don't show for any other positions (e.g. behind car seat)
            {
                bandage.Hidden = true;
            }

            bandage.Center = bandage.Object.Center;
            if (fetcher)
            {
                bandage.Object.Center = orig_pos;
                bandage.Object.Position_state = orig_state;
            }
        }
    }

    /// <summary>
    /// Seats each item on the closet at 0.85 scale and clamps it inside the closet's width using
    /// the model width times 0.85.
    /// </summary>
    public static void Closet(ObjectView surface)
    {
        foreach (var view in surface.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Scale = 0.85f;
                // Y is the closet height minus half the scaled height plus "yoffset" minus 10. A
                // closet 200 high and an item 40 high give 200 - 17 - 10 = 173 before the offset.
                child.Object.Center = new CCPoint(child.Object.Center.X, surface.Object.Height - (child.Object.Height * 0.85f) / 2 + child.Object.Value("yoffset") - 10);
                CCPoint point = surface.ConvertPointFromView(child.Center, child.Superview);
                if (point.X - child.Object.Width * 0.85f / 2 < 0)
                {
                    child.Object.Center = new CCPoint(child.Object.Width * 0.85f / 2, child.Object.Center.Y);
                }
                if (point.X + child.Object.Width * 0.85f / 2 > surface.Object.Width)
                {
                    child.Object.Center = new CCPoint(surface.Object.Width - child.Object.Width * 0.85f / 2, child.Object.Center.Y);
                }
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Sets each item's depth by type and clears its image state. Cutlery lies turned at -90 on top
    /// at z 1000.
    /// </summary>
    public static void Tray(ObjectView tray)
    {
        foreach (var view in tray.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                // The type tests run in order and the first match wins, so an item matching
                // several types takes the earliest branch.
                if (child.Object.IsType("cutlery"))
                {
                    child.Rotation = -90;
                    child.Layer.ZPosition = 1000;
                }
                else if (child.Object.IsType("slurpee_cup"))
                {
                    child.Layer.ZPosition = 10;
                }
                else if (child.Object.IsType("product"))
                {
                    child.Layer.ZPosition = 5;
                }
                else
                {
                    child.Layer.ZPosition = 100;
                }
                child.Object.Position_state = "";
                child.UpdateImage();
            }
        }
    }

    /// <summary>
    /// Gives every subview a base z of 15 when movable or 5 otherwise. The first item in each of
    /// the "food1", "food4" and "foodegg" slots then takes z 10, 1 or 0.
    /// </summary>
    public static void Food1(ObjectView tray)
    {
        NSArray drink;

        foreach (var view in tray.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child.Object.Movable)
            {
                child.Layer.ZPosition = 15;
            }
            else
            {
                child.Layer.ZPosition = 5;
            }
        }
        // These slot overrides run after the base pass, so their z values replace the movable or
        // fixed defaults.
        drink = (NSArray)tray.Object.GetObjectsOn("food1");
        if (drink.Count > 0)
        {
            ObjectView drinkview = tray.FindObjectView((DHObject)drink[0]);
            drinkview.Layer.ZPosition = 10;
        }

        drink = (NSArray)tray.Object.GetObjectsOn("food4");
        if (drink.Count > 0)
        {
            ObjectView drinkview = tray.FindObjectView((DHObject)drink[0]);
            drinkview.Layer.ZPosition = 1;
        }

        drink = (NSArray)tray.Object.GetObjectsOn("foodegg");
        if (drink.Count > 0)
        {
            ObjectView drinkview = tray.FindObjectView((DHObject)drink[0]);
            drinkview.Layer.ZPosition = 0;
        }
    }

    /// <summary>
    /// Food2, Food3, Food4, Foodegg and Onplate all forward to Food1, sharing one layering rule.
    /// </summary>
    public static void Food2(ObjectView tray)
    {
        Food1(tray);
    }

    public static void Food3(ObjectView tray)
    {
        Food1(tray);
    }

    public static void Food4(ObjectView tray)
    {
        Food1(tray);
    }

    public static void Foodegg(ObjectView tray)
    {
        Food1(tray);
    }

    public static void Onplate(ObjectView tray)
    {
        Food1(tray);
    }


    /// <summary>
    /// Depth-sorts trolley items by their lower extent shifted by -105. A centre y of 120 and a
    /// height of 40 give z 120 - 105 + 20 = 35.
    /// </summary>
    public static void Trolley(ObjectView trolley)
    {
        foreach (var view in trolley.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Layer.ZPosition = (int)child.Object.Center.Y - 105 + (int)(child.Object.Height / 2);
            }
        }
    }

    /// <summary>
    /// Shrinks every copy on the holder to 0.9.
    /// </summary>
    public static void Copies(ObjectView holder)
    {
        foreach (var view in holder.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Scale = 0.9f;
            }
        }
    }

    /// <summary>
    /// Puts the mop at (60, 10) with its "inbucket" image.
    /// </summary>
    public static void Mopbucket(ObjectView bucket)
    {
        foreach (var view in bucket.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Object.Center = new CCPoint(60, 10);
                child.Object.Position_state = "inbucket";
                child.UpdateImage();
                child.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Seats the food at (26, 17), or at y 13 in the pan named "red frying pan", and shrinks meat
    /// to 0.7.
    /// </summary>
    public static void Fryingpan(ObjectView pan)
    {
        foreach (var view in pan.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Object.Center = new CCPoint(26, 17);
                if (pan.Object.Name.IsEqualToString("red frying pan"))
                {
                    child.Object.Center = new CCPoint(26, 13);
                }
                child.UpdatePosition();
                if (child.Object.IsType("meat"))
                {
                    child.Scale = 0.7f;
                }
            }
        }
    }

    /// <summary>
    /// Orders toaster parts by depth. The "toaster layer" goes to -20, the handle is left alone,
    /// and other items go to -30 when right of x 26 or to -10 otherwise.
    /// </summary>
    public static void Toaster(ObjectView toaster)
    {
        foreach (var view in toaster.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                if (child.Object.Name.IsEqualToString("toaster layer"))
                {
                    child.Layer.ZPosition = -20;
                    continue;
                }
                else if (child.Object.Name.IsEqualToString("toaster handle"))
                {
                    continue;
                }
                else
                {
                    child.Layer.ZPosition = child.Object.Center.X > 26 ? -30 : -10;
                    // An item above y 10 has touch disabled here.
                    if (child.Object.Center.Y > 10)
                        child.UserInteractionEnabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Lays out exactly as Toaster does.
    /// </summary>
    public static void Toaster2(ObjectView toaster)
    {
        Toaster(toaster);
    }

    /// <summary>
    /// Sets the bread in the packet at a fixed spot with a 0.9 scale, a 5-degree tilt and z 5.
    /// </summary>
    public static void Breadpacket(ObjectView packet)
    {
        foreach (var view in packet.Subviews)
        {
            ObjectView child;
            child = view as ObjectView;
            if (child != null)
            {
                child.Layer.ZPosition = 5;
                child.Object.Center = new CCPoint(52, 28);
                child.Center = child.Object.Center;
                child.Object.Position_state = "";
                child.Scale = 0.9f;
                child.Rotation = 5;
                child.UpdateImage();
            }
            else
            {
                child.Layer.ZPosition = 10;
            }
        }
    }

    /// <summary>
    /// Only the first object in the "straw" slot is placed, at x = half the cup's width and y = 10.
    /// It is sent to the back and given z -100 so it draws behind the cup.
    /// </summary>
    public static void Straw(ObjectView cup)
    {
        NSArray drink = (NSArray)cup.Object.GetObjectsOn("straw");
        if (drink.Count == 0)
        {
            return;
        }
        ObjectView first = cup.FindObjectView((DHObject)drink[0]);
        first.Object.Center = new CCPoint(cup.Object.Width / 2, 10);
        first.UpdatePosition();
        cup.SendSubviewToBack(first);
        first.Layer.ZPosition = -100;
    }

    /// <summary>
    /// Straws from index 1 that are not moving are centred in the cup at z -100. Entry 0 is not
    /// touched, and the view centre is set directly without UpdatePosition.
    /// </summary>
    public static void Straws(ObjectView cup)
    {
        NSArray drink = (NSArray)cup.Object.GetObjectsOn("straws");
        if (drink.Count == 0)
        {
            return;
        }


        ObjectView view = null;
        for (int i = 1; i < drink.Count; i++)
        {
            DHObject obj;
            obj = (DHObject)drink[i];
            if (!obj.Moving)
            {
                view = cup.FindObjectView(obj);
                view.Center = new CCPoint(cup.Object.Width / 2, cup.Object.Height / 2);
                view.Layer.ZPosition = -100;
            }
        }

    }

    /// <summary>
    /// Shrinks non-moving contents to 0.8, squashing clothes to 1 by 0.6, then sets the bag's state
    /// from the item count in the "bag" slot.
    /// </summary>
    public static void Bag(ObjectView bag)
    {
        foreach (var child in bag.Subviews)
        {
            if (child is ObjectView)
            {
                ObjectView view = child as ObjectView;
                if (!view.Object.Moving)
                {
                    view.Scale = 0.8f;
                    if (view.Object.IsType("clothes"))
                    {
                        // ScaleX and ScaleY are set after Scale, so they replace the uniform 0.8
                        // for clothes.
                        view.ScaleX = 1;
                        view.ScaleY = 0.6f;
                    }
                }
            }
        }

        NSArray items_array = (NSArray)bag.Object.GetObjectsOn("bag");
        // "full" is tested first. With a fullcount of 6 and a heavycount of 3, two items give an
        // empty state, three to five give "heavy", and six or more give "full".
        if (items_array.Count >= bag.Object.Value("fullcount"))
        {
            bag.Object.State = "full";
        }
        else if (items_array.Count >= bag.Object.Value("heavycount"))
        {
            bag.Object.State = "heavy";
        }
        else
        {
            bag.Object.State = "";
        }

        bag.UpdateImage();
    }

    /// <summary>
    /// Follows the same state rule as Bag, also using the "bag" slot, but shrinks contents to 0.68
    /// and turns clothes 90 degrees.
    /// </summary>
    public static void Schoolbag(ObjectView bag)
    {
        foreach (var child in bag.Subviews)
        {
            if (child is ObjectView)
            {
                ObjectView view = child as ObjectView;
                if (!view.Object.Moving)
                {
                    view.Scale = 0.68f;
                    if (view.Object.IsType("clothes"))
                    {
                        view.Rotation = 90;
                    }
                }
            }
        }

        NSArray items_array = (NSArray)bag.Object.GetObjectsOn("bag");
        if (items_array.Count >= bag.Object.Value("fullcount"))
        {
            bag.Object.State = "full";
        }
        else if (items_array.Count >= bag.Object.Value("heavycount"))
        {
            bag.Object.State = "heavy";
        }
        else
        {
            bag.Object.State = "";
        }

        bag.UpdateImage();
    }

    /// <summary>
    /// Only the first subview is placed: centred horizontally at y 3 when the fork's state is
    /// "placed" and at y 17 otherwise.
    /// </summary>
    public static void Fork(ObjectView fork)
    {
        if (fork.Subviews.Count == 0)
        {
            return;
        }
        ObjectView child = (ObjectView)fork.Subviews[0];
        if (fork.Object.State.IsEqualToString("placed"))
        {
            child.Object.Center = new CCPoint(fork.Object.Width / 2, 3);

        }
        else
        {
            child.Object.Center = new CCPoint(fork.Object.Width / 2, 17);
        }
        child.Center = child.Object.Center;
    }

    /// <summary>
    /// Pins the flag at (80, 24) in both the view and the model, at 1.5 scale.
    /// </summary>
    public static void Flag(ObjectView holder)
    {
        foreach (var child in holder.Subviews)
        {
            ObjectView view = child as ObjectView;
            if (view != null)
            {
                view.Center = new CCPoint(80, 24);
                view.Object.Center = view.Center;
                view.Scale = 1.5f;
            }
        }
    }

    /// <summary>
    /// Tilts the item itself 4 degrees rather than anything it holds.
    /// </summary>
    public static void Rollers(ObjectView item)
    {
        item.Rotation = 4f;

    }

    public static void Rail(ObjectView rail)
    {
        if (rail == null)
        {
            Utils.Log("rail error");
            return;
        }
        // The subviews are copied into a list because the second loop reorders rail.Subviews with
        // AddSubview and InsertSubviewAtIndex.
        var view_array = new System.Collections.Generic.List<DHView>(rail.Subviews);
        foreach (DHView child in view_array)
        {
            ObjectView view = child as ObjectView;
            if (!view.Object.Moving)
            {
                // A provisional z of -x makes the sort below put items in left-to-right order.
                view.Layer.ZPosition = (int)(-view.Center.X);
                view.Object.Position_state = "hanging";
                view.Object.StringValue("drag", "hanger_rail");
                view.UpdateImage();
            }
        }

        // inc starts at the full list count, moving items included, and falls only for items
        // placed without a flip. Three items give z 600, 400 and 200 from left to right.
        int inc = view_array.Count;
        // Sorts by z descending, which is x ascending. Items at x 10, 50 and 90 come out in that
        // order.
        view_array.Sort((DHView v1, DHView v2) =>
        {
            float z1 = v1.Layer.ZPosition;
            float z2 = v2.Layer.ZPosition;
            if (z1 < z2)
            {
                return 1;
            }
            else if (z1 > z2)
            {
                return -1;
            }
            return 0;
        });
        foreach (var child in view_array)
        {
            ObjectView view = child as ObjectView;
            if (!view.Object.Moving)
            {
                // With "rail-flip", each item in turn is moved to the top of the rail's subviews
                // at z 0, so items further right draw above. Otherwise each is inserted at the
                // bottom with the falling z.
                if (rail.Object.Bool("rail-flip"))
                {
                    rail.AddSubview(view);
                    view.Layer.ZPosition = 0;
                }
                else
                {
                    rail.InsertSubviewAtIndex(view, 0);
                    view.Layer.ZPosition = inc * 200;
                    inc--;
                }
                // The anchor is set to the bottom centre before SetPositionOnRail and the scale
                // from "scale" are applied, and UpdatePosition then moves the view.
                view.Layer.AnchorPoint = new CCPoint(0.5f, 0f);
                view.Object.SetPositionOnRail();
                view.Scale = view.Object.Value("scale");
                view.UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Pins each child at (19, 24) in both the view and the model.
    /// </summary>
    public static void Candyfloss(ObjectView holder)
    {
        foreach (var view in holder.Subviews)
        {
            ObjectView child = view as ObjectView;
            if (child != null)
            {
                child.Center = new CCPoint(19, 24);
                child.Object.Center = child.Center;
            }
        }

    }

}
}
