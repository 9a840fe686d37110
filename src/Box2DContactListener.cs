/*
 * Turns physics contacts into game interactions. After the solver runs, PostSolve takes the
 * largest normal impulse over the contact's manifold points and ignores near-zero touches. For
 * each body whose UserData holds an ObjectView, every interaction marked Collision has its Action
 * name capitalised and invoked by reflection as a static Interactions method, with the view, the
 * contact and the impulse. The other three callbacks do nothing.
 */
using System;
using Box2D.Collision;
using Box2D.Dynamics;
using Microsoft.AppCenter.Analytics;

namespace BriroVia
{
    public class Box2DContactListener : Box2D.Dynamics.b2ContactListener
    {
        public override void BeginContact(Box2D.Dynamics.Contacts.b2Contact contact)
        {
        }

        public override void EndContact(Box2D.Dynamics.Contacts.b2Contact contact)
        {

        }

        public override void PreSolve(Box2D.Dynamics.Contacts.b2Contact contact, b2Manifold oldManifold)
        {

        }

        public override void PostSolve(Box2D.Dynamics.Contacts.b2Contact contact, ref Box2D.Dynamics.b2ContactImpulse impulse)
        {
            int count = contact.GetManifold().pointCount;

            float maxPointImpulse = 0.0f;

            for (int i = 0; i < count; ++i)
            {
                // Only the first pointCount entries of normalImpulses describe this contact.
                maxPointImpulse = Math.Max(maxPointImpulse, impulse.normalImpulses[i]);
            }

            if (maxPointImpulse < 0.001)
            {
                return;
            }

            var viewA = (BriroVia.ObjectView) contact.GetFixtureA().Body.UserData;
            var viewB = (BriroVia.ObjectView) contact.GetFixtureB().Body.UserData;

            if (viewA != null)
            {
                foreach (var interaction in viewA.Object.Interactions)
                {
                    if (interaction.Collision)
                    {
                        // For example, an action named splash looks up Interactions.Splash. If no
                        // public method has that name, GetMethod returns null and the ?. skips the
                        // call.
                        var methodInfo = typeof(Interactions).GetMethod(interaction.Action.Substring(0, 1).ToUpper() + interaction.Action.Substring(1));
                        methodInfo?.Invoke(null, new object[] { viewA, contact, maxPointImpulse });
                    }
                }
            }

            if (viewB != null)
            {
                foreach (var interaction in viewB.Object.Interactions)
                {
                    if (interaction.Collision)
                    {
                        var methodInfo = typeof(Interactions).GetMethod(interaction.Action.Substring(0, 1).ToUpper() + interaction.Action.Substring(1));
                        methodInfo?.Invoke(null, new object[] { viewB, contact, maxPointImpulse });
                    }
                }
            }
        }
    }
}
