using System.Linq;
using BriroVia;
using Box2D.Common;
using Box2D.Dynamics;
using Xunit;

namespace BriroVia.Tests
{
	public class AnimationTests
	{
		static Game InBedroom()
		{
			var game = new Game();
			game.Tap(824, 438);
			game.Frames(1.5f);
			game.Controller.GotoRoomOffset(DHHouse.SharedDHHouse().GetRoomAtPositionLeftHeight(0, 1), 0);
			game.Frames(0.1f);
			return game;
		}

		static ObjectView View(Game game, string name) => game.Controller.CurrentRoomView.FindObjectViewWithName(name);

		[Fact]
		public void AnimatorsRunEveryFrame()
		{
			var game = InBedroom();
			var mobile = View(game, "cot_mobile").Object;
			var smoke = View(game, "smoke");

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
			var game = InBedroom();
			var sink = View(game, "sink");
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
		public void TheCradlesBallsSwingOnTheirStrings()
		{
			var game = InBedroom();
			var ball = View(game, "cradle ball");
			var body = ball.B2Body;

			game.Tap(805, 510);
			Assert.Equal(b2BodyType.b2_dynamicBody, body.BodyType);
			body.SetTransform(new b2Vec2(body.Position.x - 0.5f, body.Position.y + 0.3f), 0);
			float x = ball.Center.X;
			game.Frames(0.2f);

			Assert.NotEqual(x, ball.Center.X);
			Assert.True(ball.Object.Center.Y > 0);
		}

		[Fact]
		public void TheTvShowsTheFramesOfItsVideo()
		{
			var game = new Game();
			game.Tap(824, 438);
			game.Frames(1.5f);
			var tv = View(game, "tv");
			var picture = (DHView)tv.Object.ObjectValue("vidview").ToObject();

			game.Tap(700, 345);
			game.Frames(0.5f, true);

			Assert.True(tv.Object.BoolValue("on"));
			Assert.False(picture.Hidden);
			Assert.True(tv.Object.NumberValue("frame") > 0);
			var frame = ((CocosSharp.CCSprite)picture.Layer.Contents).Texture.XNATexture;
			Assert.Equal(64, frame.Width);
			Assert.Equal(48, frame.Height);
		}

		[Fact]
		public void TheEcgDrawsItsTraceAsTimeGoesOn()
		{
			var game = InBedroom();
			var ecg = View(game, "ecg").Object;
			var board = (DHBlackboard)ecg.ObjectValue("board");
			float time = ecg.Value("time");

			game.Frames(0.5f);

			Assert.True(ecg.Value("time") > time);
			Assert.False(board.Dirty);
			Assert.NotNull(View(game, "ecg").Subviews[0].Layer.Contents);
		}
	}
}
