/*
 * Runs one animation tick for a dog object and one for a dog bowl, with all state kept in the
 * object's named values rather than in fields. Each Dog call takes the fraction of the current
 * second as a clock for frame flipping. It then handles the soaked, woof-hold and dragged cases,
 * which can end the tick early. Next comes a two-step plan: nextstate and nextstatetime pick and
 * delay a sit, sleep or walk, and mission with missiontime records the goal and its timeouts.
 * Walking toward walkto and walktoy, random woofs, gravity with trap surfaces and a final image
 * update follow in that order.
 */
using System;
using System.Collections.Generic;
using Box2D.Collision;
using Box2D.Common;
using Box2D.Dynamics;
using CocosSharp;
using Microsoft.AppCenter.Analytics;
using Microsoft.Xna.Framework;
using Claunia.PropertyList;
using System.Linq;
using ExtensionMethods;

namespace BriroVia
{
    partial class Animations
    {
static Dictionary<string, Action<ObjectView>> DelegateCache = new Dictionary<string, Action<ObjectView>>();

public static void Dog(ObjectView dog)
{
    
    // Ticks are 100 ns units, so this is seconds, and keeping only the fraction gives a value in
    // [0,1). Scaling it by 12, 6, 4 or 3 and testing for odd flips frames that many times per
    // second; for example, t = 0.3 gives (int)(3.6) = 3, which is odd.
    var t = DateTime.Now.Ticks / 10000000.0;
    t -= Math.Floor(t);
    
    var wet = dog.Object.Value("wet");
    // While wetness is strictly between 11 and 86 and the dog is free and still, it alternates the
    // two frames 12 times a second and dries by 0.5 per tick. It also sets shakedry so the state
    // is cleared once it leaves this branch, and it skips all planning.
    if (!dog.Object.Held && !dog.Object.Moving && wet < 86 && wet > 11 ) {
        var soap = dog.Object.Value("soap");
        if (((int) (t * 12) % 2) > 0) {
            dog.Object.Position_state= "eating";
        } else {
            dog.Object.Position_state= "eating2";
        }
        dog.UpdateImage();
        dog.Object.ValueValue("wet", wet - 0.5);
        dog.Object.BoolValue("shakedry", true);
        if (soap > 5) {
            dog.Object.ValueValue("soap", soap - 1);
        }
        Animations.Gravity(dog);
        return;
    }
    

    // Later code casts lastmoved straight to DateTime, so it must exist before the idle-time
    // check.
    if (dog.Object.ObjectValue("lastmoved").ToObject() == null) {
        dog.Object.ObjectValue("lastmoved", new NSDate(DateTime.Now));
    }

    if (dog.Object.Bool("shakedry")) {
        dog.Object.BoolValue("shakedry", false);
        dog.Object.Position_state= "";
    }

    // bothered counts down by one per tick and stops at zero; its value before the decrement
    // raises the woof chance further down.
    var bothered = (int) dog.Object.Value("bothered");
    if (bothered > 0) { dog.Object.ValueValue("bothered", bothered - 1); }
   
    if (dog.Object.Position_state.IsEqualToString("wag")) {
        dog.Object.Position_state = "";
    }
    
    // A woof frame is held for 0.3 s after wooftime by ending the tick early, which also skips
    // gravity and the image update.
    if (dog.Object.Position_state.Contains("woof")) {
        var time = DateTime.Now.Subtract((DateTime) dog.Object.ObjectValue("wooftime").ToObject());
        if (time.TotalSeconds < 0.3) {
            return;
        }
    }
    
    if (!dog.Object.Moving && dog.Object.Position_state.Contains("moving")) {
         dog.Object.Position_state= "";
    }
    
    // Being held by anything other than a person or a pet-sleep object forces a sitting pose.
    if (dog.Object.Held && !dog.Object.Held_by.IsType("person") && !dog.Object.Held_by.IsType("pet sleep") && !dog.Object.Position_state.Contains("sitting")) {
         dog.Object.Position_state= "sitting";
    }
    
    // Collapses every sitting variant, such as sittingwoof-left or sitting2-right, back to its
    // base pose so the later flicker logic starts from a known value.
    if (dog.Object.Position_state.Contains("sitting")) {
        if (dog.Object.Position_state.Contains("left")) {
            dog.Object.Position_state= "sitting-left";
        } else {
            dog.Object.Position_state= "sitting-right";
        }
    }
    
    if (!dog.Object.Held) {
        dog.Layer.ZPosition -= 100;
    }
    
    // While physics moves the dog, any plan or mission is dropped and lastmoved is refreshed, so
    // the 2 s idle timer restarts when it stops.
    if (dog.Object.Moving) {
        dog.Object.ObjectValue("lastmoved", new NSDate(DateTime.Now));
        dog.Object.StringValue("nextstate","");
        dog.Object.StringValue("mission","");
        
        // Below Y 560 a walk pose becomes moving. Otherwise the walk frame follows 80-pixel bands
        // of X; for example, X = 170 gives band 2, which is even, so walk2.
        if (dog.Center.Y < 560) {
            if (dog.Object.Position_state.Contains("walk")) {
                dog.Object.Position_state= "moving";
            }
        } else if (dog.Object.Position_state.Contains("walk") || dog.Object.Position_state.Contains("moving")) {
             dog.Object.Position_state= ((int) (dog.Center.X / 80) % 2) == 0 ? "walk2" : "walk";
        }
        
        // Facing only flips when speed exceeds 4, so the ±2 walking speed set below never changes
        // facing on its own.
        if (dog.Object.Vector_x < -4) {
            dog.Object.BoolValue("faceleft", true);
        } else if (dog.Object.Vector_x > 4) {
            dog.Object.BoolValue("faceleft", false);
        }
        
        if (dog.Object.Bool ("faceleft")) {
            dog.Object.State = "left-";
        } else {
            dog.Object.State = "right-";
        }
        
        dog.UpdateImage();
        return;
    }
 
    // A findfood mission that has not reached the bowl within 5 s of missiontime is abandoned.
    if (dog.Object.String("mission").IsEqualToString("findfood")) {
       var time = DateTime.Now.Subtract((DateTime) dog.Object.ObjectValue("missiontime").ToObject());
        if (time.TotalSeconds > 5) {
            dog.Object.StringValue("nextstate","");
            dog.Object.StringValue("mission","");
            dog.Object.Position_state= "";
        }
    }
    
    // The null-conditional makes a missing nextstate count as empty, which means nothing is
    // planned yet.
    if (! (dog.Object.String("nextstate")?.Length > 0)) {
        
        if (dog.Object.Held && dog.Object.Held_by.IsType("dog basket") && dog.Object.Position_state.IsEqualToString("sitting-left")) {
            // 3 + arc4random % 5 gives a delay of 3 to 7 whole seconds; the same pattern is used
            // for every scheduled state.
            dog.Object.ObjectValue("nextstatetime", new NSDate(DateTime.Now.AddSeconds(3 + Utils.arc4random() % 5)));
            dog.Object.StringValue("nextstate","sleep");
            dog.Object.StringValue("mission","sleep");
        }
        
        // After more than 2 s idle, by day values 6–9 of 10 choose sit (40%) and the rest choose
        // walk. At night only 8–9 choose sit (20%) and the rest choose sleep.
        if (!dog.Object.Held && dog.Object.Vector_squared == 0 && dog.Object.Position_state.IsEqualToString("")) {
            var time = DateTime.Now.Subtract((DateTime) dog.Object.ObjectValue("lastmoved").ToObject());
            if (time.TotalSeconds > 2) {
                if (DHHouse.Day) {
                    if (Utils.arc4random() % 10 > 5) {
                        dog.Object.StringValue("nextstate","sit");
                    } else {
                        dog.Object.StringValue("nextstate","walk");
                    }
                } else {
                    if (Utils.arc4random() % 10 > 7) {
                        dog.Object.StringValue("nextstate","sit");
                    } else {
                        dog.Object.StringValue("nextstate","sleep");
                    }
                }
                
                // A dog already on a findfood mission acts at once instead of waiting.
                if (dog.Object.String("mission").IsEqualToString("findfood")) {
                    dog.Object.ObjectValue("nextstatetime", new NSDate(DateTime.Now));
                } else {
                    dog.Object.ObjectValue("nextstatetime", new NSDate(DateTime.Now.AddSeconds(3 + Utils.arc4random() % 5)));
                }
            }
        }
        
        if (!dog.Object.Held && dog.Object.Vector_squared == 0 && dog.Object.Position_state.IsEqualToString("sitting-left")) { // stand up and maybe learn to walk!
                dog.Object.StringValue("nextstate","walk");
                dog.Object.ObjectValue("nextstatetime", new NSDate(DateTime.Now.AddSeconds(3 + Utils.arc4random() % 5))); // get going soon
        }
        
        // Copies nextstate into an empty mission, even when nextstate is still empty, and stamps
        // missiontime for the eating and findfood timeouts.
        if (dog.Object.String("mission").IsEqualToString("")) { // record the mission!
                dog.Object.StringValue("mission", dog.Object.String("nextstate"));
                dog.Object.ObjectValue("missiontime", new NSDate(DateTime.Now));
        }

    } else {
        // The as-cast yields null when nextstatetime is not a DateTime, and a null comparison is
        // false, so the plan just waits.
        if ((dog.Object.ObjectValue("nextstatetime").ToObject() as DateTime?) < DateTime.Now) {
           if (dog.Object.String("nextstate").IsEqualToString("sit")) {
                 dog.Object.StringValue("nextstate","");
                  dog.Object.Position_state= "sitting-left";
           }
           if (dog.Object.String("nextstate").IsEqualToString("sleep")) {
               
               if (dog.Object.Held) {
                    dog.Object.Position_state= "sleep";
                   dog.Object.StringValue("nextstate","");
               } else if (DHHouse.Day) {
                    dog.Object.Position_state= ""; // no sleeping during the day
                    dog.Object.StringValue("nextstate","");
                } else {
                    dog.Object.Position_state= "sleep";
                    dog.Object.ObjectValue("nextstatetime", new NSDate(DateTime.Now.AddSeconds(3 + Utils.arc4random() % 5)));
                }
           }
           if (!dog.Object.Held && dog.Object.String("nextstate").IsEqualToString("walk")) {
                 dog.Object.StringValue("nextstate","");
                 dog.Object.Position_state= "walk";
                 // look for food
                 var fooddish = FindFoodFor("dogfood", dog);
                 if (fooddish != null) {
                    var fooddishobject = fooddish.Object;
                    var point = fooddish.Superview.ConvertPointToView(fooddish.Center, fooddish.RoomView);
                    // xpoint is the mouth end of the dog, 20 px in from the edge it faces; for
                    // example, center 300 and width 100 facing right give 330.
                    var xpoint = dog.Object.Center.X + (dog.Object.Bool("faceleft") ? -dog.Object.Width /2 + 20 : dog.Object.Width /2 - 20);
                   
                    // Eating needs the mouth within half the dish width horizontally and a depth
                    // (Z) difference under 7. The early return leaves the walk pose set even when
                    // Eat fails.
                    if (Math.Abs(xpoint - point.X) < fooddishobject.Width/2 && Math.Abs(dog.Object.Z - fooddishobject.Z) < 7) {
                        Utils.Log("eat doggy!!!");
                        if (Interactions.Eat(dog, dog.RoomView.FindObjectView(fooddishobject))) {
                            dog.Object.Position_state= "eating";
                            dog.UpdateImage();
                            dog.Object.StringValue("mission","eating");
                            dog.Object.ObjectValue("missiontime", new NSDate(DateTime.Now));
                        }
                        return;
                    }
                    var tfoodx = point.X;
                    
                    // Mouth already over the dish but at the wrong depth: aim 20–49 px beyond it
                    // in the facing direction.
                    if (Math.Abs(xpoint - point.X) < 20) {
                        if (dog.Object.Bool("faceleft")) {
                            tfoodx = xpoint - 20 - Utils.arc4random()%30;
                        } else {
                            tfoodx = xpoint + 20 + Utils.arc4random()%30;
                        }
                    } else {
                        // Otherwise aim short of the dish by width/2 − 30, so the mouth rather
                        // than the center arrives; for example, dish 500, center 300, width 100
                        // gives 480, and the dog faces right.
                        if (tfoodx > dog.Object.Center.X) {
                            tfoodx -=  dog.Object.Width /2 - 30;
                        } else {
                            tfoodx +=  dog.Object.Width /2 - 30;
                        }
                        dog.Object.BoolValue("faceleft", tfoodx < dog.Object.Center.X);
                    }
                    
                     dog.Object.ValueValue("walkto", tfoodx);
                     // walktoy is a vertical target just above the dish's Z; a value of 0 or less
                     // means no vertical target.
                     dog.Object.ValueValue("walktoy", fooddishobject.Z - dog.Object.Height/2 - 5);
                     // missiontime is only reset when findfood starts, so the 5 s timeout counts
                     // from the first attempt.
                     if (!dog.Object.String("mission").IsEqualToString("findfood")) {
                         dog.Object.StringValue("mission", "findfood");
                         dog.Object.ObjectValue("missiontime", new NSDate(DateTime.Now));
                     }
                     
                 } else {
                     dog.Object.StringValue("mission", "walk");
                     dog.Object.ObjectValue("missiontime", new NSDate(DateTime.Now));
                     // Random walk: 40% chance to turn around, then move 50–249 px, kept at least
                     // 100 px from either room edge.
                     if (Utils.arc4random()%100 < 40) {
                        dog.Object.BoolValue("faceleft", !dog.Object.Bool("faceleft"));
                     }
                    var left = Utils.arc4random() % 200 + 50;
                    dog.Object.ValueValue("walkto", dog.Object.Center.Y);
                    dog.Object.ValueValue("walktoy", 0);
                    if (!dog.Object.Bool("faceleft")) {
                        var x = dog.Object.Center.X + left;
                        x = Math.Min(dog.Object.Room.Width - 100, x);
                        dog.Object.ValueValue("walkto", x);
                    } else {
                        var x = dog.Object.Center.X - left;
                        x = Math.Max(100, x);
                        dog.Object.ValueValue("walkto", x);
                    }
                 }
             }
        }
    }
    
    if (dog.Object.Position_state.IsEqualToString("eating") || dog.Object.Position_state.IsEqualToString("eating2")) {
        // For t in [0,1), t*3 truncates to 0, 1 or 2, so eating2 shows for two thirds of each
        // second. Eating ends 2 s after missiontime.
        if (((int) (t * 3) % 2) > 0) {
            dog.Object.Position_state= "eating";
        } else {
            dog.Object.Position_state= "eating2";
        }
        
        var time = DateTime.Now.Subtract((DateTime) dog.Object.ObjectValue("missiontime").ToObject());
        if (time.TotalSeconds > 2) {
             dog.Object.Position_state= "";
             dog.Object.StringValue("mission", "");
        }
    }
    
    if (dog.Object.Position_state.IsEqualToString("walk") || dog.Object.Position_state.IsEqualToString("walk2")) {
        if (((int) (t * 3) % 2) > 0) {
            dog.Object.Position_state= "walk";
        } else {
            dog.Object.Position_state= "walk2";
        }
        
        var tox = dog.Object.Value("walkto");
        if (dog.Object.Bool ("faceleft")) {
            // Arrival means the dog has passed walkto in its direction of travel; clearing the
            // state stops the velocity.
            dog.Object.Vector_x = -2;
            if (dog.Object.Center.X < tox) {
                dog.Object.Position_state= "";
                dog.Object.Vector_x = 0;
            }
        } else {
            dog.Object.Vector_x = 2;
            if (dog.Object.Center.X > tox) { // got there ok now do something!
                dog.Object.Position_state= "";
                dog.Object.Vector_x = 0;
            }
        }
        if (dog.Object.Position_state.IsEqualToString("")) {  // got there
            // If a vertical target is still more than 2 px away, walk is queued again with the
            // existing nextstatetime so the trip continues from the new surface.
            if (dog.Object.Value("walktoy") > 0 && Math.Abs(dog.Object.Center.Y - dog.Object.Value("walktoy")) > 2) {
                dog.Object.StringValue("nextstate", "walk"); // gotta wait to continue on the other surface though
            }
        }
        
        // On a surface, Y creeps 1 px per tick toward walktoy.
        if (dog.Object.Bool("onsurface") && dog.Object.Value("walktoy") > 0) {
            if (dog.Object.Value("walktoy") < dog.Object.Center.Y) {
                dog.Object.Center = new CCPoint(dog.Object.Center.X, dog.Object.Center.Y - 1);
            } else {
                dog.Object.Center = new CCPoint(dog.Object.Center.X, dog.Object.Center.Y + 1);
            }
        }
        
    }
    
    if (dog.Object.Vector_x < -4) {
        dog.Object.BoolValue("faceleft", true);
    } else if (dog.Object.Vector_x > 4) {
        dog.Object.BoolValue("faceleft", false);
    }
    
    if (dog.Object.Bool ("faceleft")) {
        dog.Object.State = "left-";
    } else {
        dog.Object.State = "right-";
    }
    
    // no auto woofing if using the wag animation
    
    if (dog.Object.Position_state.IsEqualToString("") && (((int) (t * 6) % 2) > 0)) {
         dog.Object.Position_state= "wag";
    }
    
    // With bothered at 0, only values 991–999 pass, a 9 in 1000 chance; bothered = 10 lowers the
    // bar to 970, giving 29 in 1000. No woof happens while a sound plays.
    var dowoof = (!dog.SoundPlaying && (Utils.arc4random() % 1000) > (990 - bothered * 2));
    
    if (!dog.Object.Moving && dog.Object.Position_state.IsEqualToString("sitting-left") && (((int) (t * 4) % 2) > 0)) {
        dog.Object.Position_state = dowoof ? "sittingwoof-left" : "sitting2-left";
    }
    
    if (!dog.Object.Moving && dog.Object.Position_state.IsEqualToString("sitting-right") && (((int) (t * 4) % 2) > 0)) {
        dog.Object.Position_state = dowoof ? "sittingwoof-right" : "sitting2-right";
    }
    
    if (dowoof && dog.Object.Position_state.Contains("woof")) {
        // Picks woof1, woof2 or woof3, and stamps wooftime for the 0.3 s hold.
        dog.ChangeSound("woof" + (Utils.arc4random() % 3 + 1));
        dog.PlaySound();
        dog.Object.ObjectValue("wooftime", new NSDate(DateTime.Now));
    }
    
    var surfacechanged = false;
    
    // oldpoint undoes one tick of horizontal velocity so that, if needed, the dog can be put back
    // where it stood.
    var oldpoint = new CCPoint(dog.Object.Center.X  - dog.Object.Vector_x, dog.Object.Center.Y);
    var oldz = dog.Object.Z;
    var oldscale = dog.Scale;
    var oldsurface = dog.Object.OnSurface;
    
    if (dog.Object.OnSurface != null && dog.Object.OnSurface.Bool("trap_pet")) {
        surfacechanged = true;
    }
    
    Gravity(dog);
    
    // A dog that began the tick on a trap_pet surface and left it through Gravity is restored to
    // its old depth, position, surface and scale with zero velocity, so it cannot walk or fall
    // off.
    if (surfacechanged && (dog.Object.OnSurface == null || !dog.Object.OnSurface.Bool("trap_pet"))) {
        dog.Object.Z = oldz;
        dog.Object.Center = oldpoint;
        dog.Center = dog.Object.Center;
        dog.Layer.ZPosition = (int) oldz * 200;
        dog.Object.Position_state= ("");
        dog.Object.Vector_x = 0;
        dog.Object.Vector_y = 0;
        dog.Object.OnSurface = (oldsurface);
        dog.Object.BoolValue("onsurface", true);
        dog.Scale = oldscale;
    }
    
    // A positive zshift pins a sleeping dog's depth and layer order (200 per Z unit).
    var forcez = (int)dog.Object.Value("zshift");
    if (forcez > 0 && dog.Object.Position_state.Contains("sleep")) {
           dog.Layer.ZPosition = forcez * 200;
            dog.Object.Z = forcez;
    }

    dog.UpdateImage();
}

/// <summary>
/// Each tick puts the bowl's dogfood child at half its own width and height in the bowl's
/// coordinates. eaten1 and eaten2 then raise its Y by 3 or 6. eaten3 hides it, and only eaten3 sets
/// dont_eat.
/// </summary>
public static void Dogbowl(ObjectView bowl)
{
    //dog food?
    var fooditem = bowl.FindObjectView(bowl.Object.GetObjectOn("dogfood"));
    fooditem.Center = new CCPoint(fooditem.Object.Width/2, fooditem.Object.Height/2);
    fooditem.Hidden = false;
    bowl.Object.BoolValue("dont_eat", bowl.Object.State.IsEqualToString("eaten3"));
    if (bowl.Object.State.IsEqualToString("eaten1")) {
        fooditem.Center = new CCPoint(fooditem.Center.X, fooditem.Center.Y +3);
    } else  if (bowl.Object.State.IsEqualToString("eaten2")) {
        fooditem.Center = new CCPoint(fooditem.Center.X, fooditem.Center.Y +6);
    } else  if (bowl.Object.State.IsEqualToString("eaten3")) {
        fooditem.Hidden = true;
    }
    return;
}


}}
