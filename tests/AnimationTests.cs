using System.Linq;
using BriroVia;
using Box2D.Common;
using Box2D.Dynamics;
using Xunit;

namespace BriroVia.Tests
{
	public class AnimationTests
	{
		[Fact]
		public void AnimatorsRunEveryFrame()
		{
			var game = Game.InRoom(0, 1);
			var mobile = game.View("cot_mobile").Object;
			var smoke = game.View("smoke");

			float angle = mobile.Value("angle"), scale = smoke.Scale, alpha = smoke.Alpha;
			game.Frames(0.5f);

			Assert.NotEqual(angle, mobile.Value("angle"));
			Assert.True(mobile.Value("speed") > 0);
			Assert.True(smoke.Scale > scale);
			Assert.True(smoke.Alpha < alpha);
		}

		[Fact]
		public void TheSinksTapRunsAndStopsItsStreamOfDrops()
		{
			var game = Game.InRoom(0, 1);
			var sink = game.View("sink");
			var emitter = sink.Subviews.OfType<ParticleEmitter>().Single();

			game.Tap(530, 440);
			game.Frames(1);
			Assert.True(sink.Object.BoolValue("on"));
			Assert.Equal(10, emitter.spriteBatchNode.ChildrenCount);

			game.Tap(530, 440);
			game.Frames(3);
			Assert.True(emitter.Stopped());
			Assert.Equal(0, emitter.spriteBatchNode.ChildrenCount);
		}

		[Fact]
		public void TheCradlesTapLetsItsBallsSwingOnTheirStrings()
		{
			var game = Game.InRoom(0, 1);
			var ball = game.View("cradle ball");
			var body = ball.B2Body;
			float restX = ball.Center.X, restY = ball.Center.Y;

			game.Tap(805, 510);
			Assert.Equal(b2BodyType.b2_dynamicBody, body.BodyType);
			// The ball pulled aside, 45 points left and 27 up, swings back on its string.
			body.SetTransform(new b2Vec2(body.Position.x - 0.5f, body.Position.y + 0.3f), 0);
			game.Frames(0.05f);
			float x = ball.Center.X;
			game.Frames(0.3f);

			Assert.InRange(ball.Center.X, x + 5, restX + 45);
			Assert.InRange(ball.Center.Y, restY - 60, restY + 5);
		}

		[Fact]
		public void ARopeHangsAsAChainInFrontOfTheSceneryAndItsEndIsDragged()
		{
			var game = Game.InRoom(1, 0);
			game.Frames(1);
			var room = game.Controller.CurrentRoomView;
			var segments = room.Subviews.OfType<ObjectView>().Where(v => v.Object.Name == "rope end-seg").ToList();
			var end = game.View("rope end");
			Assert.Equal(8, segments.Count);
			Assert.All(segments, s => Assert.True(s.Layer.ZPosition > game.View("curtain").Layer.ZPosition));
			Assert.InRange(end.Center.Y, 150, 200);

			game.App.TouchBegan(1, end.Center.X, end.Center.Y);
			game.Slide(1, end.Center.X, end.Center.Y, 820, 150);
			Assert.Equal(820, end.B2Body.Position.x * 90, 0);
			Assert.All(segments, s => Assert.True(s.Center.X < 880));
		}

		[Fact]
		public void TheTvShowsTheFramesOfItsVideo()
		{
			var game = Game.Playing();
			var tv = game.View("tv");
			var picture = (DHView)tv.Object.ObjectValue("vidview").ToObject();

			game.Tap(700, 345);
			game.Frames(0.5f, true);

			Assert.True(tv.Object.BoolValue("on"));
			Assert.False(picture.Hidden);
			Assert.True(tv.Object.NumberValue("frame") > 0);
			var frame = ((CocosSharp.CCSprite)picture.Layer.Contents).Texture.XNATexture;
			Assert.Equal(64, frame.Width);
			Assert.Equal(48, frame.Height);
			// Each frame goes into the TV's one texture, and the video loaded stays for the next
			// time the room is shown.
			game.Frames(0.5f, true);
			Assert.Same(frame, ((CocosSharp.CCSprite)picture.Layer.Contents).Texture.XNATexture);
			var decoder = tv.Object.ObjectValue("decoder");
			game.Controller.GotoRoomOffset(DHHouse.SharedDHHouse().GetRoomAtPositionLeftHeight(0, 1), 0);
			game.Frames(0.5f);
			game.Controller.GotoRoomOffset(DHHouse.SharedDHHouse().GetRoomAtPositionLeftHeight(0, 0), 0);
			game.Frames(0.5f);
			Assert.Same(decoder, tv.Object.ObjectValue("decoder"));
		}

		[Fact]
		public void TheEcgDrawsItsTraceAsTimeGoesOn()
		{
			var game = Game.InRoom(0, 1);
			var ecg = game.View("ecg").Object;
			var board = (DHBlackboard)ecg.ObjectValue("board");
			float time = ecg.Value("time");

			game.Frames(0.5f);

			Assert.True(ecg.Value("time") > time);
			var picture = ((CocosSharp.CCSprite)game.View("ecg").Subviews[0].Layer.Contents).Texture.XNATexture;
			var pixels = new Microsoft.Xna.Framework.Color[picture.Width * picture.Height];
			picture.GetData(pixels);
			// The baseline lies low in the picture, the beats' spikes above it.
			var rows = Enumerable.Range(0, pixels.Length).Where(i => pixels[i].A > 0).Select(i => i / picture.Width).OrderBy(r => r).ToList();
			Assert.True(rows[rows.Count / 2] > picture.Height / 2);
			Assert.True(rows[0] < rows[rows.Count / 2] - 5);
			// Each picture goes into the board's one texture.
			game.Frames(0.5f);
			Assert.Same(picture, ((CocosSharp.CCSprite)game.View("ecg").Subviews[0].Layer.Contents).Texture.XNATexture);

			// The patient's heart offset sets the beat, and every sample is drawn; taken off the
			// bed, the trace goes on flat.
			var bed = game.View("hospital bed");
			var patient = bed.Object.GetObjectOn("hospitalbed");
			patient.ValueValue("heartoffset", -4);
			time = ecg.Value("time");
			game.Frames(1);
			Assert.True(ecg.Value("time") - time >= 50);
			bed.Drop(bed.FindObjectView(patient));
			time = ecg.Value("time");
			game.Frames(1);
			Assert.Null(bed.Object.GetObjectOn("hospitalbed"));
			Assert.True(ecg.Value("time") - time >= 50);
		}
	}
}
