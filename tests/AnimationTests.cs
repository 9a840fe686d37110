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
		public void TheCradlesBallsSwingOnTheirStrings()
		{
			var game = Game.InRoom(0, 1);
			var ball = game.View("cradle ball");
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
			Assert.False(board.Dirty);
			Assert.NotNull(game.View("ecg").Subviews[0].Layer.Contents);
		}
	}
}
