/*
 * Parses the bundled house.plist from the app's Assets/Content folder into the shared house, then
 * checks room images, a room's app, object positions and lookups by name and by UID. Test
 * parallelism is turned off for the whole assembly, since every test drives the same static house
 * and host.
 */
using System.IO;
using Android.App;
using BriroVia;
using Claunia.PropertyList;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroVia.Tests
{
	public class HouseTests
	{
		static NSDictionary DefaultHouse()
		{
			return (NSDictionary)PropertyListParser.Parse(File.ReadAllBytes(Path.Combine(AndroidHost.AppRoot, "Assets", "Content", "house.plist")));
		}

		[Fact]
		public void TheDefaultHouseLoadsItsRoomsAndObjects()
		{
			new Game();
			var house = DHHouse.SharedDHHouse();
			house.LoadRoomsFromDictionary(DefaultHouse());

			Assert.True(house.HouseLoaded);
			var livingroom = house.GetRoomAtPositionLeftHeight(0, 0);
			Assert.Equal("livingroom.jpg", livingroom.Image);
			Assert.Equal("stores", house.GetRoomAtPositionLeftHeight(2, 0).ForApp);
			var sofa = livingroom.FindObjectWithName("sofa");
			Assert.Same(livingroom, sofa.Room);
			// x and y name the top left corner; the centre adds half the size.
			Assert.Equal(250, sofa.Center.X);
			Assert.Equal(570, sofa.Center.Y);
			// Four objects named floor are found across the loaded rooms.
			Assert.Equal(4, house.GetObjectsNamed("floor").Count);
			Assert.Same(livingroom.FindObjectWithName("floor"), DHHouse.GetObjectWithUID("livingroom floor"));
		}
	}
}
