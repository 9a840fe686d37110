/*
 * Holds the one shared house state: rooms, the chosen family, a weak-reference object registry and
 * flags for which sibling apps are installed and on the same data version. It moves that state
 * between memory, gzipped XML property lists on disk and the save providers of sibling packages.
 * SharedDHHouse creates the instance lazily, and its constructor probes the sibling packages.
 * LoadRoomsFromDictionary, ResetAppWith or RestoreHouse then fill the rooms, and the static Uids
 * dictionary, replaced on each full load, maps uids to objects for GetPeople, ResetAppWith and
 * GetObjectWithUID. Saving runs on a background thread through the recursive Plist converter,
 * which tags custom objects with a "__class" key that LoadPlist reads back, and the static
 * Activity must be set before any file, package, provider or display call.
 */
using System;
using System.Collections.Generic;
using CocosSharp;
using System.Linq;

using ExtensionMethods;

using Android.Content;
using Android.Media;
using Android.Content.Res;
using Java.IO;
using Android.App;
using Android.OS;
using Android.Util;
using Android.Net;
using Android.Provider;
using System.Security.Cryptography;
using System.Threading;
using System.IO;
using System.IO.Compression;

using System.Text;
using Android.Views;
using System.Reflection;
using Microsoft.AppCenter.Crashes;

using Android.Hardware;

using Pure.Daq.Utils;

using Claunia.PropertyList;
using System.Collections.Concurrent;

namespace BriroVia
{
	public class DHHouse
	{		
        /// <summary>
        /// Room objects (DHRoom) in house order; null until LoadRoomsFromDictionary or RestoreHouse
        /// runs, and replaced as a whole by either of them.
        /// </summary>
        private NSArray rooms;
		
		private NSDate lastDrawTime;

        /// <summary>
        /// Maps each family role key, such as "daddy", to the uid of the person chosen for that
        /// role; the default maps a role to its own name plus "1".
        /// </summary>
        private NSDictionary family;

        /// <summary>
        /// Keyed by the four app keys set in CheckSyncedApps; a value is true when that sibling
        /// package's context and files directory could be opened.
        /// </summary>
        private Dictionary<string, bool>  Apps;

        /// <summary>
        /// Same keys as Apps; a value is true when that package's fourth version component equals
        /// the data version string.
        /// </summary>
        private Dictionary<string, bool> AppsSynced;

        /// <summary>
        /// Time of the last successful StoreHouse. It starts at DateTime.MinValue, so the 15-second
        /// throttle never blocks the first save.
        /// </summary>
        private DateTime lastsaved;

        private bool appsNotInSync = false;

		/// <summary>
		/// Objects by uuid, held through weak references so an entry never keeps its object alive;
		/// GetObject yields null once the object has been collected.
		/// </summary>
		private Dictionary<string, WeakReference> DHObjects;

		private Dictionary<string, WeakReference> DHViews;

		private Dictionary<string, WeakReference> DHSounds;

		/// <summary>
		/// Static cache of image sizes by file name. imageSize fills it, and it is emptied each
		/// time a DHHouse is constructed.
		/// </summary>
		private static Dictionary<string, CCSize> _imageSizes;

        /// <summary>
        /// Counter that starts at 1 in the constructor and is set back to 1 by RestoreHouse.
        /// </summary>
        public long DHOUUID { get; set; }

        public string Uid { get; private set; }
		
		public bool HouseLoaded { get; private set; }

        public bool HouseLoading { get; private set; }

		public NSDate LastDrawTime
		{
			get{ return lastDrawTime; }
			set{ lastDrawTime = value; }
		}
		
		public double Accelerationx {get; set;}
		public double Accelerationy {get; set;}
		public double Accelerationz {get; set;}
		
		public static DollHouseViewController Controller {get; set;}
		
		public static NSDictionary Uids { get; private set; }
		
		public static FetcherView FetcherView {get; set;}

        public static bool Widescreen { get; private set; }

        public static float Darkness { get; set; }

        public static bool Day { get; set; }

        public static bool isPad()
		{
            return true;
        }

        private static bool is4inch()
        {
            return false;
        }

        /// <summary>
        /// Returns an image's pixel size, answering from the cache first. A PNG is sized from its
        /// header bytes without decoding it, while other files are loaded fully.
        /// </summary>
        public static CCSize imageSize(string file)
        {
			CCSize result;
			if ( _imageSizes.TryGetValue( file, out result ) )
				return result;

			string ext = Path.GetExtension( file );

			// Names that don't end in ".png" skip header parsing: the image is loaded and its size
			// is cached.
			if ( !ext.IsEqualToString( ".png" ) ) {
				DHImage ccimg = initImage (file);
				_imageSizes [file] = ccimg.Size;
				return ccimg.Size;
			}

			Stream stream = Utils.getAsset( "Content/Objects/" + file );
            // When the asset can't be opened, the size comes from the sprite frame cache. A file
            // found in neither place is cached as 0 by 0, so later calls don't try again.
            if ( stream == null) {
				CCSpriteFrame frame = CCSpriteFrameCache.SharedSpriteFrameCache[file];
                CCSize res = new CCSize (0,0);
                if(frame != null) {
                    res = frame.ContentSize;
                }
				_imageSizes [file] = res;
				return res; // something odd happening
			}
            // Only the first 40 bytes are read; they reach the IHDR width and height fields in
            // both header layouts checked below.
            byte[] buffer = new byte[40];
			stream.Read( buffer, 0, 40 );
			stream.Close();
			stream.Dispose();

			//PNG - \u0089 P N G \r\n 26 \n
			byte[] pngim = new byte[] { 137,80,78,71,13,10,26,10 };
			if ( buffer.Equals( pngim ) && memcmp( buffer, 0, pngim, 8 ) ) {
				DHImage ccimg = initImage (file);
				return ccimg.Size;
			}
			byte[] ihdr = System.Text.Encoding.ASCII.GetBytes( "IHDR" );
			// In a standard PNG the IHDR chunk type sits at offset 12, after the 8-byte signature
			// and a 4-byte length. Finding it at offset 28 instead means a 16-byte chunk comes
			// first, which moves width and height 16 bytes later too.
			if ( !memcmp( buffer, 28, ihdr, 4 ) ) {
				if ( !memcmp( buffer, 12, ihdr, 4 ) ) {
					// Neither layout matched, so the image is loaded to get its size; this result
					// is not put in the cache.
					DHImage ccimg = initImage (file);
					return ccimg.Size;
				}
				// Width and height are 4-byte big-endian fields at offsets 16 and 20, and only
				// their low two bytes are read, so sizes are taken modulo 65536. Example: bytes 18
				// and 19 holding 0x04 and 0x00 give 0 + (4 << 8) = 1024.
				uint w = buffer[ 19 ] + (uint)( buffer[ 18 ] << 8 );
				uint h = buffer[ 23 ] + (uint)( buffer[ 22 ] << 8 );
				result = new CCSize( w, h );
				_imageSizes[ file ] = result;
				return result;
			}
			// The same two-byte reading, 16 bytes further on for the layout with IHDR at offset
			// 28: width from bytes 34 and 35, height from bytes 38 and 39.
			uint w2 = buffer[ 35 ] + (uint)( buffer[ 34 ] << 8 );
			uint h2 = buffer[ 39 ] + (uint)( buffer[ 38 ] << 8 );
			result = new CCSize( w2, h2 );
            _imageSizes[ file ] = result;
			return result;
		}

        /// <summary>
        /// Compares len bytes of a, starting at offset, with the first len bytes of b, and returns
        /// true only if every pair matches. a must hold at least offset + len bytes, or the
        /// indexing throws.
        /// </summary>
        private static bool memcmp( byte[] a, int offset, byte[] b, int len ) {
			for ( int i = 0; i < len; i++ ) {
				if ( a[ offset ] != b[ i ] )
					return false;
				offset++;
			}
			return true;
		}

		private string modelAsString()
		{
			return "Xamarin";
		}

		private static bool isWifiEnabled()
		{
			return false;
		}

		public static DHImage initImage(string file)
		{
			return DHImage.ImageNamed(file);
		}
 		
		public static int DeviceType()
		{
            return 1;
        }

        public static void SetWidescreen() {
			Widescreen = true;
		}
		
		static float NativeScale() {
			return 1f;
		}

        public NSDictionary GetFamily()
        {
            return family;
        }
		
		private string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";	
		
		
		// Singleton
		private static DHHouse _dhhouse = null;

		/// <summary>
		/// Creates the single instance on the first call. Every static helper goes through here, so
		/// that first call also runs the constructor's package probing.
		/// </summary>
		public static DHHouse SharedDHHouse ()
		{
			if (_dhhouse == null) {
				_dhhouse = new DHHouse ();
			}
			return _dhhouse;
		}		
	
		/// <summary>
		/// Empties the static image-size cache, resets day and darkness, and probes the sibling
		/// apps. Only then does it create the empty registries and start DHOUUID at 1.
		/// </summary>
		private DHHouse() {
			_imageSizes = new Dictionary<string, CCSize>();			

            Day = true;
            Darkness = 0;
            CheckSyncedApps();
			
			DHObjects = new Dictionary<string,WeakReference>();
			DHViews = new Dictionary<string,WeakReference>();
			DHSounds = new Dictionary<string,WeakReference>();
			
			DHOUUID = 1;

		}
		
		public static void RegisterObject(object ob) {
		}
		
		/// <summary>
		/// The argument must be null or a DHObject, because the cast throws for any other type. The
		/// entry is removed only if the registry still points at this same instance, so a newer
		/// object registered under the same uuid stays.
		/// </summary>
		public static void UnregisterObject(object ob) {
			DHObject dho = (DHObject)ob;
			
			if (dho == null)
				return;
			if (dho.uuid == null)
				return;
			if (GetObject(dho.uuid) != dho)
				return;
			
			string uuid = dho.uuid;
			DHHouse.SharedDHHouse().DHObjects.Remove(uuid);
		}
		
		/// <summary>
		/// Returns null for a null uid, for an unknown uid and for an entry whose object has
		/// already been collected.
		/// </summary>
		public static object GetObject(string uid) {
			if (uid == null)
				return null;
			WeakReference wr;
			if ( !SharedDHHouse().DHObjects.TryGetValue(uid, out wr ) )
                return null;
			return wr.Target;
		}
		
		/// <summary>
		/// Checks another package's save-data provider by opening its d24.plist for reading. A
		/// FileNotFoundException still counts as success, because the provider answered and only
		/// the file is missing. Any other failure means there is no provider, and the method
		/// returns false.
		/// </summary>
		public static bool CanReadSaveData(string p) {
			string path = "content://"+p+".savegame/game/d24.plist";
			Android.Net.Uri u = Android.Net.Uri.Parse(path);
			Utils.Log("Checking sharing for "+path);

            Android.OS.ParcelFileDescriptor file = null;
            try {
                file = Activity.ContentResolver.OpenFileDescriptor(u , "r");
                file.Close();
            }catch(Exception ex) {
                if (ex is Java.IO.FileNotFoundException)
                {
                    Utils.Log("File not found but good");
                }
                else
                {
                    Utils.Log("No Provider for " + p);
                    return false;
                }
                // file not found but still good
            }
            // This second Close sits in its own try, so neither a null descriptor left by the
            // FileNotFoundException path nor an already closed one can escape.
            try
            {
                file.Close();
            }catch(Exception ex) { }
            return true;
		}
		
		/// <summary>
		/// Reads the first line of a package's lastsave file through its provider and parses it
		/// with DateTime.Parse under the current culture. That line is the text StoreHouse writes
		/// with DateTime.ToString. Any failure is logged and gives null.
		/// </summary>
		public static DateTime? SaveTime(string package) {
			string path = "content://"+package+".savegame/game/lastsave";
			Android.Net.Uri u = Android.Net.Uri.Parse(path);
			Utils.Log("Checking lastsave for "+path);
			DateTime? res = null;
			try {
				var file = Activity.ContentResolver.OpenFileDescriptor(u , "r");
				var fd = file.FileDescriptor;
				var f = new Java.IO.FileReader(fd);
				var btr = new Java.IO.BufferedReader(f);
				String st = btr.ReadLine();
				btr.Close();
				file.Close();
				Utils.Log("date = "+st);
				res = DateTime.Parse(st);
			} catch(Exception ex) { Utils.Log(ex.Message); }
			return res;
		}	
		
		private string getPackageVersion(string app)
		{
			// An empty app name means the base package "com.brirovia" itself.
			if (app.Length > 0)
					app = "."+app;
			string v = "";
			try {
				// A package that is not installed throws here; the exception is swallowed and the
				// empty string is returned.
				v = Activity.PackageManager.GetPackageInfo("com.brirovia"+app, 0).VersionName;
			} catch {
			}
			return v;
		}
		/// <summary>
		/// Returns a sibling package's files directory path, or the empty string when its context
		/// can't be created. CheckSyncedApps treats a non-empty result as proof that the app is
		/// installed.
		/// </summary>
		private string getPackageDir(string app)
		{
			if (app.Length > 0)
					app = "."+app;
			string path = "";
			try {
			path = Activity.CreatePackageContext("com.brirovia"+app, PackageContextFlags.IgnoreSecurity).FilesDir.AbsolutePath;
			} catch {
			}
			return path;
		}
		
		/// <summary>
		/// Rebuilds both app maps from scratch. Presence comes from getPackageDir and sync from the
		/// fourth dot-separated part of each package's version name. It then recomputes the single
		/// flag that AppsInSync reports.
		/// </summary>
		public void CheckSyncedApps()
		{
			Apps = new Dictionary<string,bool>();
			AppsSynced = new Dictionary<string,bool>();
			
			// Data version that the sibling apps must match; it is the same number that appears in
			// the d24.plist save file name.
			string v = "24";
			Utils.Log("Data Version "+v);
			var ver = getPackageVersion("");
			var pp = ver.Split('.');
			if (pp.Length > 3) {
				ver = pp[3];
			} else
				ver = ""; // should never happen
				
			string svp = "";
			try {
				// Here a missing fourth part is caught as an index exception rather than tested by
				// length; either way the result is the empty string.
				svp = getPackageVersion("stores");
				pp = svp.Split('.');
				svp = pp[3];
			} catch {
				svp = "";
			}
				
			string schp = getPackageVersion("school");
			pp = schp.Split('.');
			if (pp.Length > 3) {
				schp = pp[3];
			} else
				schp = ""; 
				
			string hosp = getPackageVersion("hospital");
			pp = hosp.Split('.');
			if (pp.Length > 3) {
				hosp = pp[3];
			} else
				hosp = ""; 
				
			string path1 = getPackageDir("");
			string path2 = getPackageDir("stores");
			string path3 = getPackageDir("school");
			string path4 = getPackageDir("hospital");

			// An app that isn't installed gets false for both presence and sync.
			Apps["mybriroviahouse"] = !path1.IsEqualToString("");
            AppsSynced["mybriroviahouse"] = ver.IsEqualToString(v);
            
			Apps["mybriroviastores"] = !path2.IsEqualToString("");
			AppsSynced["mybriroviastores"] = svp.IsEqualToString(v);
			
			Apps["mybriroviaschool"] = !path3.IsEqualToString("");
			AppsSynced["mybriroviaschool"] = schp.IsEqualToString(v);
			
			Apps["mybriroviahospital"] = !path4.IsEqualToString("");
			AppsSynced["mybriroviahospital"] = hosp.IsEqualToString(v);
			
			// The apps are out of sync when any app's presence differs from its sync flag.
			// Example: installed (true) with a version part of "23" (false). Absent apps (false,
			// false) don't count.
			appsNotInSync = false;
			foreach (var s in Apps.Keys) {
				if (Apps[s] != AppsSynced[s]) {
					appsNotInSync = true;
				}
			}
		}
		
		public static bool AppsInSync() {
			return !SharedDHHouse().appsNotInSync;
		}
		
		public static bool AppPresent(string app) {
			return AppPresentSynced(app, false);
		}
		
		/// <summary>
		/// Reads one of the two maps. Any key other than the four set in CheckSyncedApps throws
		/// KeyNotFoundException.
		/// </summary>
		public static bool AppPresentSynced(string app, bool insync)
		{
			if (insync)
				return SharedDHHouse().AppsSynced[app];
			else
				return SharedDHHouse().Apps[app];
		}

        /// <summary>
        /// Marks a load as in progress. HouseLoaded stays false until the loader that called this
        /// finishes and sets it.
        /// </summary>
        public static void StartHouseLoad()
		{
			SharedDHHouse().HouseLoaded = false;
			SharedDHHouse().HouseLoading = true;
		}
		
		/// <summary>
		/// Rebuilds the whole house from a dictionary whose "rooms" array holds one dictionary per
		/// room. Afterwards it resets the draw time and the family, and it sets the load flags
		/// around the work.
		/// </summary>
		public void LoadRoomsFromDictionary( NSDictionary dict )
		{
			Utils.Log("Hard Reset");
			StartHouseLoad();

			// Uids is replaced before any room is built, so entries from an earlier house don't
			// carry over into this one.
			Uids = new NSDictionary ();
			
			rooms = new NSArray ();
			
			NSArray roomArray = (NSArray)dict.ObjectForKey ("rooms");
			foreach (NSDictionary rd in roomArray) {
                DHRoom room = new DHRoom (rd, this);
				rooms.Add (room);
			}
			// What the data says each object holds is put in it, once every room is there.
			foreach (DHRoom room in rooms) {
				foreach (DHObject ob in room.AllObjects ())
					ob.initHeldObjects ();
			}

            // DateTime.MinValue makes any later draw time compare as newer.
            LastDrawTime = new NSDate(DateTime.MinValue);
            LoadDefaultFamily();
			ChangeFamilyToDefault();

			HouseLoaded = true;
            HouseLoading = false;
        }
		
		/// <summary>
		/// Puts one app's part of the house back to its data while keeping objects that belong to
		/// other apps. When there are no rooms yet, or the room count differs from the new data, it
		/// falls back to a full LoadRoomsFromDictionary.
		/// </summary>
		public void ResetAppWith(string app, NSDictionary dict) {
			if (rooms == null || ((NSArray)dict.ObjectForKey ("rooms")).Count != rooms.Count) {
				Utils.Log("Reset App ");
				LoadRoomsFromDictionary(dict);
				return;
			}
			
			StartHouseLoad();			
			
			// Every object, including those held and those worn, goes into one flat list, so the
			// loop below handles each object on its own, whatever currently holds it.
			NSArray aobjs = new NSArray (2000);
			
			foreach (DHRoom room in rooms) {
				foreach (DHObject ob in room.AllObjects()) {
					aobjs.Add (ob);
					aobjs.AddAll (ob.AllHeldObjects ());
					aobjs.AddAll (ob.AllWornObjects ());					
				}				
			}
			
			foreach (DHObject ob in aobjs) {
				// Fixed objects and rubbish are never moved back.
				if (!ob.Movable || ob.BoolValue("rubbish")) 
					continue;
				// First case: an object that started in one of this app's rooms but now sits in
				// another app's room. Worn items that came from other apps are taken off and
				// reset, and the object is sent home unless it is clothing.
				if (ob.GetOriginalRoom().ForApp.IsEqualToString(app)) {
					if (!ob.Room.ForApp.IsEqualToString(app)) {
						if (ob.Wearing != null) {
							foreach (var key in ob.Wearing.KeysCopy) {
								DHObject wob = (DHObject)ob.Wearing[key];
								if (!wob.GetOriginalRoom().ForApp.IsEqualToString(app)) {
									ob.Takeoff(wob);
									wob.Reset();
								}
							}
						}
						if (!ob.IsType("clothes"))
							ResetObject(ob);
					}							
				} else if (ob.Room.ForApp.IsEqualToString(app) || ob.IsType("person")) {
					if (ob.IsType("person")) {
						if (ob.Wearing != null) {
							foreach (var key in ob.Wearing.KeysCopy) {
								DHObject wob = (DHObject)ob.Wearing[key];
								ob.Takeoff(wob);
								wob.Reset();
							}
						}
						// The item to wear is looked up in Uids by the person's "wearing" value.
						// If someone else already holds that item, a copy is worn so that two
						// people never share one instance.
						var cob = (DHObject)Uids[ob.StringValue ("wearing")].ToObject ();
						if (cob != null) {
							if (cob.held && cob.held_by != ob) {
								cob = cob.Copy();
							}
							ob.Wear (cob);
						}
					}
					// Clothing held by someone but not in a holding position (WhereHolding returns
					// null) stays where it is.
					if (ob.IsType("clothes") && ob.held && ob.held_by.WhereHolding (ob) == null) {
						Utils.Log("skipping clothing reset: "+ob.Name);
						continue;
					} else {
						ResetObject(ob);
					}
				}
			}

			NSArray aoroms = (NSArray)dict.ObjectForKey("rooms");
			NSArray removed = new NSArray();

			// Each room of this app is rebuilt in place from the new data at the same index. This
			// relies on the new rooms array keeping the current order; the count was checked
			// above.
			for (int i=0;i<rooms.Count;i++) {
				DHRoom room = (DHRoom)rooms[i];
				if (room.ForApp.IsEqualToString(app)) {
					removed.Add(rooms[i]);
					rooms[i] = new DHRoom((NSDictionary)aoroms[i], this);
				}
			}
			
			// Uid entries whose object lived in a replaced room are dropped. The keys are copied
			// to a list first, so Uids can be changed while looping.
			foreach (var p in new List<string>(Uids.Keys)) {
				DHObject d = (DHObject)Uids[p];
				if (removed.Contains(d.Room)) {
					Utils.Log("deleting uid "+p);
					Uids.Remove(p);
				}
			}

            removed.Clear();
            LastDrawTime = new NSDate(DateTime.MinValue);
            LoadDefaultFamily();
			ChangeFamilyToDefault();
			
			HouseLoaded = true;
			HouseLoading = false;
		}
		
		/// <summary>
		/// Puts the object's held movable items back first, destroying rubbish and resetting the
		/// rest, and only then resets the object itself.
		/// </summary>
		public void ResetObject(DHObject ob) {
			
			foreach (DHObject h in ob.AllHeldObjects()) {
				if (h.BoolValue("movable")) {
					if (h.BoolValue("rubbish"))
						h.Destroy();
					else
						h.Reset ();
				}
			}
			ob.Reset();
		}
		
		public void LoadDefaultFamily()
		{
			ResetDefaultFamily();
		}
		
		/// <summary>
		/// Replaces the family with the default mapping for five roles, each mapped to the role
		/// name plus "1". SetObjectForKey takes the value first and the key second, so
		/// family["daddy"] becomes "daddy1".
		/// </summary>
		public void ResetDefaultFamily()
		{
			family = new NSDictionary ();
			
			family.SetObjectForKey ("daddy1", "daddy");
			family.SetObjectForKey ("mummy1", "mummy");
			family.SetObjectForKey ("girl1", "girl");
			family.SetObjectForKey ("boy1", "boy");
			family.SetObjectForKey ("baby1", "baby");
			
		}
		
		/// <summary>
		/// For each role whose chosen person is not the default, swaps the chosen person and the
		/// default person between their rooms and moves the chosen one to the default's centre. A
		/// role is skipped when no object has the chosen name or when the chosen person's room has
		/// an image. The default person must exist whenever the chosen one does, because
		/// GetObjectsNamed(s)[0] is indexed without a check.
		/// </summary>
		public void ChangeFamilyToDefault()
		{
			ICollection<string> keys = family.Keys;
			foreach (string key in keys) {
				string s = key+"1";
				if (s.IsEqualToString(family[key].ToString()))
					continue; // already default
				NSArray arr = GetObjectsNamed( family[key].ToString () );
				if (arr.Count <= 0)
					continue; // house not loaded
				DHObject ob = (DHObject)arr[0];
				// if this is in the room it should be
				if (ob.Room.Image != null)
					continue;
				
				DHObject def = (DHObject)GetObjectsNamed(s)[0];
				DHRoom room = ob.Room;
				room.MoveObjectToRoom(ob, def.Room);
				def.Room.MoveObjectToRoom(def, room);
				ob.Center = def.Center;
			}
		}
		
		/// <summary>
		/// Android activity used for files, package lookups, content providers, the window manager
		/// and URI grants; it must be assigned before any method that uses these runs.
		/// </summary>
		public static Android.App.Activity Activity;
		
		void EncodeWithCoder(NSCoder encoder)
		{
        }
		
		// plist serialize
		
		private static object Plist(object obj) {
			// Converts an object graph into property-list values that can be written as XML.
			// Numbers, strings, dates, null and data pass through, and dictionaries and arrays are
			// converted item by item. Custom objects become dictionaries tagged with a "__class"
			// key.
			if ( obj is NSNumber )
				return obj;
			if ( obj is NSString || obj is string || obj is NSDate || obj == null )
				return obj;
			else if ( obj is NSDictionary ) {
				NSDictionary aa = (NSDictionary)obj;
				NSDictionary res = new NSDictionary ();
				foreach (string p in aa.Keys) {
					var pp = Plist (aa.ObjectForKey (p));
					// A value that converts to null is left out, so a converted dictionary or
					// array can have fewer entries than the original.
					if (pp != null)
						res.SetObjectForKey (pp, p);
				}
				return res;
			} else if ( obj is NSArray ) {
                NSArray aa = new NSArray(((NSArray)obj).Count);
				foreach (var p in (NSArray)obj) {
					var pp = Plist (p);
					if (pp != null)
						aa.Add (pp);
				}
				return aa;
            } else if ( obj is NSData ) {
                return (NSData)obj;
			} else if ( obj is DHPoint ) {
				// DHPoint and DHObject get the short class tags "DHP" and "DHO", which LoadPlist
				// checks before anything else.
				NSDictionary nsd = Plist((obj as DHPoint).Plist()) as NSDictionary;
				nsd.SetObjectForKey("DHP", "__class");
				return nsd;				
			} else if ( obj is DHObject ) {
				NSDictionary nsd = Plist((obj as DHObject).Plist()) as NSDictionary;
				nsd.SetObjectForKey("DHO", "__class");
				return nsd;
			}
			// basic class, RectangulOid, etc.
			var method = obj.GetType().GetMethod("Plist");
			// Any other type with a public Plist method is converted by reflection and tagged with
			// its full type name, such as "BriroVia.DHRoom", the form that LoadPlist resolves with
			// Assembly.GetType. That Plist result must convert to a dictionary, or SetObjectForKey
			// is called on null.
			if (method != null) {
				NSDictionary nsd = Plist(method.Invoke(obj, null)) as NSDictionary;
				nsd.SetObjectForKey(obj.GetType().ToString(), "__class");
				return nsd;
			}
			// swallow error
			Utils.Log("No write method for "+obj.ToString());
			// An unsupported value is logged and becomes null, which drops it from its container.
			return null;
		}
		
		/// <summary>
		/// Reverses Plist. NSNull becomes null, tagged dictionaries become new instances filled by
		/// their InitWithPlist, and arrays are restored element by element.
		/// </summary>
		public static object LoadPlist(object obj) {
            if (obj is NSNull)
            {
                return null;
            }
            else if (obj is NSDictionary)
            {
				NSDictionary nsd = (NSDictionary)obj;
				string className = nsd["__class"].ToString();
				if (className != null) {
					// The three known tags are handled directly; any other name falls through to
					// the reflection lookup below.
					if (className.Equals("DHP")) {
						DHPoint res = new DHPoint();
						res.InitWithPlist(nsd);
						return res;
					}
					if (className.Equals("DHO")) {
						DHObject res = new DHObject();
						res.InitWithPlist(nsd);
						return res;
					}
					if (className.Equals("BriroVia.DHRoom")) {
						DHRoom roomObject = new DHRoom();
						roomObject.InitWithPlist(nsd);
						return roomObject;
					}
					// For any other class name, the type must be in DHHouse's assembly, be
					// concrete, derive from NSObject, and have a public InitWithPlist and a
					// parameterless constructor. Otherwise the name is logged and null is
					// returned.
					Type t = typeof(DHHouse).Assembly.GetType(className);
					var method = t == null ? null : t.GetMethod("InitWithPlist");
					if (t == null || t.IsAbstract || !typeof(NSObject).IsAssignableFrom(t) || method == null) {
						Utils.Log("No read method for "+className);
						return null;
					}
                    NSObject instance = (NSObject)Activator.CreateInstance(t);
					method.Invoke(instance, new object[] { nsd });
					return instance;
				} else {
					NSDictionary res = new NSDictionary();
					foreach (string key in nsd.Keys) {
						// Each value is restored recursively and wrapped again with NSObject.Wrap,
						// because the rebuilt dictionary holds NSObject values.
						res[key] = NSObject.Wrap(LoadPlist(nsd[key]));
					}
					return res;
				}
            }
            else if (obj is NSArray)
            {
				NSArray arr = (NSArray)obj;
                NSArray res = new NSArray(arr.Count);
				foreach (var a in arr) {
					res.Add(LoadPlist(a));
				}
				return res;
            }
            // Numbers, strings, dates and data come back unchanged.
            return obj;
		}
		
		/// <summary>
		/// Only the rooms and a night flag are stored. The family is saved separately by
		/// StoreFamily, and the rooms are converted by the static Plist when StoreHouse wraps this
		/// dictionary.
		/// </summary>
		private NSDictionary Plist() {
			NSDictionary res = new NSDictionary ();
			res["rooms"] = rooms;
			res["night"] = NSObject.Wrap(!Day);
            return res;
		}
		
		/// <summary>
		/// Rebuilds the house from a parsed save. Uids is replaced before the rooms are restored,
		/// and the family always returns to its defaults.
		/// </summary>
		private void InitWithPlist(NSDictionary p) {
			
			Uids = new NSDictionary ();
			rooms = LoadPlist(p.ObjectForKey("rooms")) as NSArray;
			Day = !p.ObjectForKey("night").BoolValue();
            // Night forces full darkness; by day, Darkness keeps whatever value it already had.
            if (!Day)
            {
                Darkness = 1;
            }
            LoadDefaultFamily();
			// A full garbage collection runs once the old room graph has been replaced.
			GC.Collect();
		}
		
        private DHHouse(NSCoder decoder) {
        }
		
		/// <summary>
		/// Returns five people in the order daddy, mummy, girl, boy, baby. For each role, the
		/// chosen uid is used when its Uids entry yields a non-null object; otherwise the default
		/// uid, the role name plus "1", is used.
		/// </summary>
		public List<DHObject> GetPeople()
		{
			List<DHObject> people = new List<DHObject>(5);

            Utils.Log("Get People");
            Utils.Log (family["daddy"].ToString()+" - "+Uids[family["daddy"].ToString ()].ToString());
			people.Add ((DHObject)Uids[ Uids[ family["daddy"].ToString () ].ToObject () != null ? family.ObjectForKey ("daddy").ToString () : "daddy1" ]);
            Utils.Log (family["mummy"].ToString()+" - "+Uids[family["mummy"].ToString ()].ToString());
			people.Add ((DHObject)Uids[ Uids[ family["mummy"].ToString () ].ToObject () != null ? family.ObjectForKey ("mummy").ToString () : "mummy1" ]);
			Utils.Log (family["girl"].ToString()+" - "+Uids[family["girl"].ToString ()].ToString());
			people.Add ((DHObject)Uids[ Uids[ family["girl"].ToString () ].ToObject () != null ? family.ObjectForKey ("girl").ToString () : "girl1" ]);
			Utils.Log (family["boy"].ToString()+" - "+Uids[family["boy"].ToString ()].ToString());
			people.Add ((DHObject)Uids[ Uids[ family["boy"].ToString () ].ToObject () != null ? family.ObjectForKey ("boy").ToString () : "boy1" ]);
			Utils.Log (family["baby"].ToString()+" - "+Uids[family["baby"].ToString ()].ToString());
			people.Add ((DHObject)Uids[ Uids[ family["baby"].ToString () ].ToObject () != null ? family.ObjectForKey ("baby").ToString () : "baby1" ]);

            return people;
		}
		
		public List<List<DHObject>> GetPeopleSets() 
		{
			List<List<DHObject>> people = new List<List<DHObject>>(5);
			return people;
		}
		
		/// <summary>
		/// Checks only objects placed directly in rooms; held objects are not searched.
		/// </summary>
		public NSArray GetObjectsOfType(string type)
		{
			NSArray res = new NSArray ();

			foreach (DHRoom room in rooms) {
				
				foreach (DHObject o in room.Objects) {
					if (o.IsType (type)) {
						res.Add (o);
					}
				}
			}
			return res;
		}
		
		public NSArray GetObjectsNamed(string name)
		{
			NSArray res = new NSArray ();
			// this works but if App isn't synced this will fail
			foreach (DHRoom room in rooms) {
				// A matching object's held items are not searched; held items are checked only
				// under room objects that don't match.
				foreach (DHObject o in room.Objects) {
					if (o.Name.IsEqualToString(name))
						res.Add(o);
					else
						foreach (DHObject h in o.AllHeldObjects ()) {
							if (h.Name.IsEqualToString(name))
								res.Add(h);
						}
				}
			}
			return res;
		}

		/// <summary>
		/// Matches rooms by the "posFromLeft" and "posFromGround" values in their data, not by
		/// their current position. The first match wins, and null means no room was found.
		/// </summary>
		public DHRoom GetRoomAtDefaultPositionLeftHeight(int fromLeft, int fromGround)
		{
			foreach (DHRoom room in rooms) {
				if ( room.Values["posFromLeft"].IntValue() == fromLeft
				    && room.Values["posFromGround"].IntValue() == fromGround )
					return room;
			}
			return null;
		}
		
		/// <summary>
		/// Matches rooms by their current RoomNumFromLeft and RoomNumFromGround. It returns null
		/// before any rooms are loaded, and the first match wins.
		/// </summary>
		public DHRoom GetRoomAtPositionLeftHeight(int fromLeft, int fromGround)
		{
            if (rooms == null)
            {
                return null;
            }
			foreach (DHRoom room in rooms) {
				if (room.RoomNumFromLeft == fromLeft
				    &&room.RoomNumFromGround == fromGround)
					return room;
			}
			return null;
		}
		
		/// <summary>
		/// Replaces the family with the given people, keyed by PersonType. When two people share a
		/// PersonType only the later one stays, and roles missing from the list disappear from the
		/// family.
		/// </summary>
		public static void SetFamily(List<DHObject> people) {
			DHHouse h = SharedDHHouse();
			h.family.RemoveAllObjects();
			foreach (var o in people) {
				h.family.SetObjectForKey( o.Uid, o.PersonType);
			}
		}
		
		
		/// <summary>
		/// Builds a query string from the UI culture, the installed app keys (whatever their sync
		/// state) and this package's version code. Example:
		/// "?res=1.0&amp;l=en-GB&amp;apps[]=&lt;key&gt;&amp;version=12".
		/// </summary>
		public static string GenerateURLparams() {
			DHHouse house = SharedDHHouse();	
			string paras = "?res=1.0&l="+Thread.CurrentThread.CurrentUICulture.ToString();
			foreach (string a in house.Apps.Keys) {
				if (house.Apps[a]) {
					paras += "&apps[]="+a;
				}
			}
			var v = Activity.PackageManager.GetPackageInfo(Activity.PackageName, 0).VersionCode;
			paras += "&version="+v.ToString();
			Utils.Log(paras);
			return paras;
		}
		
		private static bool _savinggame = false;
		
		/// <summary>
		/// Starts a save on a new thread unless one is already running. The flag is set before the
		/// thread starts, so a second call returns at once. The thread clears the flag after
		/// locking, storing the family, storing the house and unlocking, in that order.
		/// </summary>
		public static void SaveGame()
		{
			if (_savinggame)
				return;
			_savinggame = true;
			new System.Threading.Thread(delegate () {
				LockPasteboard();
				StoreFamily();
    			StoreHouse();
				UnlockPasteboard();
				_savinggame = false;
			}).Start(); 
		}
		
		/// <summary>
		/// Writes the family as a UTF-8 XML property list, gzipped, to savegame/family.plist.
		/// FileMode.Create replaces any older file.
		/// </summary>
		public static void StoreFamily()
		{
			DHHouse house = SharedDHHouse();
			string plist = house.family.ToXmlPropertyList();
			Utils.Log("writing family to disk");
			string path = Activity.FilesDir.AbsolutePath+"/savegame";
			Directory.CreateDirectory(path);
			string filename = Path.Combine(path, "family.plist");
			var data = System.Text.Encoding.UTF8.GetBytes(plist);
			using (FileStream fs = new System.IO.FileStream(filename, FileMode.Create))
            {
                using (GZipStream zipStream = new GZipStream(fs, CompressionMode.Compress, false))
                {
                    zipStream.Write(data, 0, data.Length);
                }
            }
					
		}
		

		/// <summary>
		/// right and up are steps of -1, 0 or 1, and a step toward a blocked side gives null. When
		/// stepping left finds no room, the column one further left is tried, and a room there is
		/// accepted only if its Width is not 1024. Example: from column 3 with right = -1, an empty
		/// column 2 leads to column 1, and a room of width 1024 there gives null.
		/// </summary>
		public DHRoom GetRoomAlongRightUp(DHRoom room, int right, int up = 0) {
			if (right == 1 && room.BlockRight)
				return null;
			if (right == -1 && room.BlockLeft)
				return null;
			if (up == 1 && room.BlockUp)
				return null;
			if (up == -1 && room.BlockDown)
				return null;
			DHRoom r = GetRoomAtPositionLeftHeight(room.RoomNumFromLeft+right, room.RoomNumFromGround+up);
			if (r == null && right < 0) {
				r = GetRoomAtPositionLeftHeight(room.RoomNumFromLeft+right-1, room.RoomNumFromGround+up);
				if (r != null && r.Width == 1024)
					r = null; // not wide enough
			}
			return r;
		}
        				
		public static void WriteStoredHouseToServer()
		{
		}
		
		public static async void RegisterAppWithServer()
		{
		}
		
		public static string GetSaveGamePath()
		{
            return "";
		}
				
		/// <summary>
		/// Waits while another package's lock file holds a timestamp less than 15 seconds old. The
		/// file is read again every 250 ms, at most 100 times, which is about 25 seconds. A lock
		/// that can't be read or parsed ends the wait, and the method returns true in every case.
		/// </summary>
		public static bool WaitForPasteboard(string package) {
			Utils.Log("wait for "+package+" pastedboard at "+DateTime.Now.ToString());
			string path = "content://"+package+".savegame/game/lock";
			Android.Net.Uri u = Android.Net.Uri.Parse(path);
			DateTime? lck = null;
			try {
				Stream stream = Activity.ContentResolver.OpenInputStream(u);
				
				var result = new ByteArrayOutputStream();
				byte[] buffer = new byte[1024];
				int length;
				while ((length = stream.Read (buffer, 0, 1024)) > 0) {
					result.Write (buffer, 0, length);
				}
				
				String st = result.ToString ("UTF-8");
				Utils.Log(st);
				lck = DateTime.Parse(st);				
				
			} catch { }
			Utils.Log("wait string "+lck.ToString());
			int seconds = 100;
			// Example: a lock stamped 10 seconds ago is later than now minus 15 seconds, so the
			// loop waits; a lock stamped 20 seconds ago ends it.
			while (seconds-- > 0 && lck.HasValue && DateTime.Compare(DateTime.Now.AddSeconds(-15), lck.Value) < 0) {
				Utils.Log("lock = "+lck.ToString());
				System.Threading.Thread.Sleep(250);
				lck = null;
				try {
					using Stream stream = Activity.ContentResolver.OpenInputStream(u);
					
					var result = new ByteArrayOutputStream();
					byte[] buffer = new byte[1024];
					int length;
					while ((length = stream.Read (buffer, 0, 1024)) > 0) {
						result.Write (buffer, 0, length);
					}
				
					String st = result.ToString ("UTF-8");
					Utils.Log(st);
					lck = DateTime.Parse(st);					
				} catch { }
			}
            return true;
		}
		
		public static void LockPasteboard() {
			
			Utils.Log("lock pastedboard at "+DateTime.Now.ToString());
		}
		
		public static void UnlockPasteboard() {
			Utils.Log("unlock pastedboard");
		}
		
		private object _fixPlist(object plist ) {
			if (plist is NSDictionary) {
				NSDictionary dict = (NSDictionary)plist;
				foreach (string key in dict.Keys) {
					object t = key;
				}
						
			}
			return null;
		}
		
		/// <summary>
		/// Saves the house to savegame/d24.plist as a gzipped UTF-8 XML property list. It returns
		/// false without writing when no house is loaded or the last save was under 15 seconds ago,
		/// and true after a completed write.
		/// </summary>
		public static bool StoreHouse() {
			
			Utils.Log("store house");
		
			DHHouse house = SharedDHHouse();		
			if (!house.HouseLoaded || house.rooms == null || house.rooms.Count == 0) {
				Utils.Log("house not loaded - not saving");
				return false;
			}

            if (DateTime.Now.Subtract(house.lastsaved).TotalSeconds < 15 /*seconds*/ )
            {
                Utils.Log("Not saving - just saved");
                return false;						
            }
			var cdt = DateTime.Now;
			
			// The lastsave stamp, which SaveTime and GetLastUsedApp read, is written before the
			// house data. This writer needs the savegame directory to exist already, as
			// SetupProvider or an earlier save creates it; the directory is created only further
			// down.
			using (var fsdt = new StreamWriter(Activity.FilesDir.AbsolutePath+"/savegame/lastsave", false))
            {
				fsdt.WriteLine(cdt.ToString());
            }		
				
			NSDictionary tdict = Plist ( house.Plist () ) as NSDictionary;
			// UTF-8 keeps every character of names and strings; RestoreHouse reads it back so.
			var data = System.Text.Encoding.UTF8.GetBytes( tdict.ToXmlPropertyList() );
			Utils.Log("data size is "+data.Length+" bytes");

			Utils.Log("writing to disk");
			string path = Activity.FilesDir.AbsolutePath+"/savegame";
			Directory.CreateDirectory(path);
			// The data goes to a temporary file first and is then moved over d24.plist, so a write
			// that fails part way leaves the previous save in place. File.Delete does nothing when
			// the file is missing.
			string tfilename = Path.Combine(path, "d24.plist.temp");
			using (FileStream fs = new System.IO.FileStream(tfilename, FileMode.Create))
			{
                using (GZipStream zipStream = new GZipStream(fs, CompressionMode.Compress, false))
                {
					zipStream.Write(data, 0, data.Length);
                }
            }
			string filename = Path.Combine(path, "d24.plist");
			System.IO.File.Delete(filename);
			System.IO.File.Move (tfilename, filename);
			Utils.Log("finished writing to disk - "+new FileInfo(filename).Length);
			Utils.Log("Lite");

            // The throttle clock advances only after a save completes.
            house.lastsaved = DateTime.Now;

			return true;
		}
		
		/// <summary>
		/// Reloads the house from savegame/d24.plist. It clears the object registry, the views and
		/// the sounds, and resets DHOUUID to 1. It returns false when the file can't be read or
		/// holds fewer than four rooms.
		/// </summary>
		public static bool RestoreHouse() {
			
			Utils.Log("restore house");
			
			DHHouse house = SharedDHHouse();
			
			house.HouseLoaded = false;
			house.HouseLoading = true;
			house.DHObjects.Clear();
			house.DHOUUID = 1;
			string text = null;
			string parent = Activity.FilesDir.AbsolutePath+"/savegame";
			string filename = "file://"+Path.Combine(parent, "d24.plist");
			Android.Net.Uri u = Android.Net.Uri.Parse(filename);
			Utils.Log("reading savegame "+filename);

			try {
				using (var s = Activity.ContentResolver.OpenInputStream(u)) {
					using (var gz = new GZipStream( s, CompressionMode.Decompress ))
					{
						using (var sr = new StreamReader( gz ))
						{
							text = sr.ReadToEnd();
						}
					}
				}
				Utils.Log("got save data - "+text.Length);
            }
			catch (Exception ex)
			{
                text = null;
				Utils.Log("Could not read savegame file");
			}
		
			// On a read failure, HouseLoaded stays false and only the loading flag is cleared.
			if (text == null) {
				Utils.Log("RestoreHouse failed");
				house.HouseLoading = false;
				return false;
			}
			
			// The decompressed text is turned back into bytes for the parser, using the same UTF-8
			// encoding that StoreHouse writes with.
			var bytes = System.Text.Encoding.UTF8.GetBytes(text);
			Utils.Log("got bytes");

			NSDictionary dic = (NSDictionary)PropertyListParser.Parse(bytes);
			Utils.Log("Loaded plist");
			house.DHObjects.Clear();
			house.DHViews.Clear();
			house.DHSounds.Clear();
			house.InitWithPlist(dic);
			dic.Clear();
			Utils.Log("rooms = "+house.rooms.Count);
			// By this point InitWithPlist has already replaced the rooms, so a false result still
			// leaves the restored rooms in memory.
			if (house.rooms.Count < 4) {
				house.HouseLoading = false;
				return false; // mmmm bad file
			}
			
			house.HouseLoaded = true;
			house.HouseLoading = false;
			return true;
		}
		
		/// <summary>
		/// Returns null when the stored value is not a DHObject.
		/// </summary>
		public static DHObject GetObjectWithUID(string uid) {
			return Uids.ObjectForKey(uid) as DHObject;
        }

        /// <summary>
        /// Returns the display size in pixels, always in landscape order, with the longer side as
        /// width.
        /// </summary>
        public static CCSize GetAndroidScreenSize()
        {
            Display display = Activity.WindowManager.DefaultDisplay;
            DisplayMetrics metrics = new DisplayMetrics();
            // Full real metrics, including the system bars, are used on API levels 19 to 27 unless
            // the device reports that system feature; otherwise GetMetrics is used.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat
                     && Build.VERSION.SdkInt < BuildVersionCodes.P
                     && !Activity.PackageManager.HasSystemFeature("org.chromium.arc.device_management"))
            {
                display.GetRealMetrics(metrics);
            }
            else
            {
                display.GetMetrics(metrics);
            }
            float width = metrics.WidthPixels;
            float height = metrics.HeightPixels;

            // Example: a 1080 by 1920 portrait reading is returned as 1920 by 1080.
            if (width < height)
            {
                width = height;
                height = metrics.WidthPixels;
            }

            CCSize screenSize = new CCSize(width, height);
            return screenSize;
        }

        /// <summary>
        /// Compares the squared diagonal in inches with 36, which is a diagonal above 6 inches.
        /// Example: 1200 px at 200 dpi gives 6 in, 1920 px at 200 dpi gives 9.6 in, and 36 + 92.16
        /// = 128.16, so the device counts as a tablet.
        /// </summary>
        public static bool IsTablet()
        {
            DisplayMetrics metrics = new DisplayMetrics();
            Activity.WindowManager.DefaultDisplay.GetRealMetrics(metrics);
            double x = Math.Pow(metrics.WidthPixels / metrics.Xdpi, 2);
            double y = Math.Pow(metrics.HeightPixels / metrics.Ydpi, 2);
            double screenInches = x + y;
            return screenInches > 36;
        }

        /// <summary>
        /// Reads the lastsave time of the four packages, sorts them newest first and returns the
        /// package name at idx. It returns null when fewer than idx + 1 packages have a readable
        /// time. savepackages only sets the loop count.
        /// </summary>
        public static string GetLastUsedApp(int idx=0)
        {
            List<string> savepackages = new List<string>() { "mybriroviahouse", "mybriroviaschool", "mybriroviastores", "mybriroviahospital" };
            List<string> appdirectories = new List<string>() { "com.brirovia", "com.brirovia.school", "com.brirovia.stores", "com.brirovia.hospital" };
            var saveTimes = new List<Tuple<string, DateTime>>();
            for (int i = 0; i < savepackages.Count; i++)
            {
                var p = SaveTime(appdirectories[i]);
                if (p.HasValue)
                {
                    saveTimes.Add(new Tuple<string, DateTime>(appdirectories[i], p.Value));
                }
            }
            saveTimes.Sort((x, y) => y.Item2.CompareTo(x.Item2)); // latest first
            if (saveTimes.Count == 0)
                return null;
            if (saveTimes.Count <= idx)
                return null;
            return saveTimes[idx].Item1;
        }

		/// <summary>
		/// Creates the savegame directory and grants each of the four packages read and write
		/// access to this app's provider paths for d24.plist, lock, family.plist and lastsave.
		/// </summary>
		public static void SetupProvider() {
			
			var app = Activity;
			// this is how we setup the provider
			string parent = app.FilesDir.AbsolutePath+"/savegame";
			Directory.CreateDirectory(parent);
			string[] packages = new string[] {
				"com.brirovia",
				"com.brirovia.stores",
				"com.brirovia.school",
				"com.brirovia.hospital"
			};
			foreach (var aPackage in packages) {
			   var package = aPackage;
				if (package == null)
					package = "";
				string path = "content://"+app.PackageName+".savegame/game/d24.plist";
				Utils.Log("Setting up sharing for "+package+" - "+path);
				Android.Net.Uri u = Android.Net.Uri.Parse(path);
				app.GrantUriPermission(package, u, ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
				path = "content://"+app.PackageName+".savegame/game/lock";
				Utils.Log("Setting up sharing for "+package+" - "+path);
				u = Android.Net.Uri.Parse(path);
				app.GrantUriPermission(package, u, ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
				path = "content://"+app.PackageName+".savegame/game/family.plist";
				Utils.Log("Setting up sharing for "+package+" - "+path);
				u = Android.Net.Uri.Parse(path);
				app.GrantUriPermission(package, u, ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
				path = "content://"+app.PackageName+".savegame/game/lastsave";
				Utils.Log("Setting up sharing for "+package+" - "+path);
				u = Android.Net.Uri.Parse(path);
				app.GrantUriPermission(package, u, ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
			}
			
		}
		
		/// <summary>
		/// Sample rates to try, in order; the first that works is kept.
		/// </summary>
		static int[] mSampleRates = new int [] { 44100, 48000, 22050, 11025, 8000 };

        /// <summary>
        /// Tries every combination of rate, sample format and channel layout, in that nesting
        /// order. It returns the first recorder that initializes and actually enters the recording
        /// state, already started. Each failed recorder is released, and null means no combination
        /// worked.
        /// </summary>
        static AudioRecord getAudioDevice()
        {
            foreach (var rate in mSampleRates)
            {
                foreach (var audioFormat in new Android.Media.Encoding[] { Android.Media.Encoding.Pcm16bit, Android.Media.Encoding.Pcm8bit })
                {
                    foreach (var channelConfig in new ChannelIn[] { ChannelIn.Mono, ChannelIn.Stereo })
                    {
                        try
                        {
                            Utils.Log("Attempting rate " + rate + "Hz, bits: " + audioFormat + ", channel: "
                                + channelConfig);
                            // Will throw an exception if the device does not have enough bytes available.
                            int bufferSize = AudioRecord.GetMinBufferSize(rate, channelConfig, audioFormat);

                            if (bufferSize != 0)
                            {
                                AudioRecord record = new AudioRecord(AudioSource.Default, rate, channelConfig,
                                        audioFormat, bufferSize);
                                if (record.State == Android.Media.State.Initialized)
                                {
                                    record.StartRecording();
                                    if(record.RecordingState == Android.Media.RecordState.Recording)
                                        return record;
                                    else
                                        record.Release();
                                }
                                else
                                    record.Release();
                            }
                        }
                        catch (System.Exception e)
                        {
                            Utils.Log(rate + "Exception, keep trying." + e.ToString());
                        }
                    }
                }
            }
            return null;
        }

        public static float viewHeight { get; set; }

        public int BufferSize { get; set; }

        public float[] MicData { get; set; }
        public int MicChannels { get; set; }
        public int MicSamples { get; set; }
        public float MicLevel { get; private set; }
        public int MicSampleRate { get; private set; }
        public float MicBackgroundLevel { get; private set; }
        /// <summary>
        /// The last 30 MicLevel values, used as a ring; volumeDataIndex is the next slot to write.
        /// </summary>
        float[] volumeData;
        int volumeDataIndex;
        private float micmult = 10;
        private float nativeScale;
        AudioRecord audRecorder;
        public bool Recording { get; private set; }
        /// <summary>
        /// Holds recent samples while Recording is true, sized for ten seconds of audio.
        /// </summary>
        public CircularBuffer<float> Ringbuffer { get; private set; }

        /// <summary>
        /// Opens a microphone and starts a thread-pool loop that keeps reading from it. The loop
        /// updates MicData, MicSamples, MicLevel, BufferSize and MicBackgroundLevel. When no device
        /// is found, only MicChannels, BufferSize and the level ring are reset.
        /// </summary>
        public void SetupMicDevice()
        {
            MicChannels = 1;
            BufferSize = 0;
            volumeData = new float[30];
            volumeDataIndex = 0;
            audRecorder = DHHouse.getAudioDevice();
            if (audRecorder != null)
            {
                MicChannels = audRecorder.ChannelCount;
                MicSampleRate = audRecorder.SampleRate;
                // Example: 44100 Hz mono gives 44100 * 1 * 10 = 441000 floats of capacity.
                Ringbuffer = new CircularBuffer<float>((uint)(MicSampleRate * MicChannels * 10)); // allow 10seconds.
                MicData = new float[8192];
                ThreadPool.QueueUserWorkItem( state => {
                        // About one sixtieth of a second per read. Example: 44100 Hz mono gives
                        // 735 values; 48000 Hz stereo gives 1600.
                        int readSize = audRecorder.SampleRate*audRecorder.ChannelCount/60;
                        bool stereo = audRecorder.ChannelCount == 2;
                        var pcm8 = new byte[8192];
                        var pcm16 = new short[8192];
                        // The loop keeps running until audRecorder is set to null.
                        while (audRecorder != null)
                        {
                            double sum = 0;
                            if (audRecorder.AudioFormat == Android.Media.Encoding.Pcm8bit)
                            {
                                MicSamples = audRecorder.Read(pcm8, 0, readSize);
                                for (int x = 0; x < MicSamples; x++)
                                {
                                    // Unsigned 8-bit samples are centred on 128 and scaled to the
                                    // range -1 to just under 1. Example: 192 gives 0.5, and 0
                                    // gives -1.
                                    MicData[x] = (pcm8[x] - 128f) / 128f;
                                    sum += MicData[x] * MicData[x];
                                }
                                sum /= MicSamples;
                                // MicLevel is the root mean square of this read's values.
                                MicLevel = (float)Math.Sqrt(sum);
                                if (Recording)
                                {
                                    float[] subArray = new float[MicSamples];
                                    Array.Copy(MicData, 0, subArray, 0, subArray.Length);
                                    Ringbuffer.Enqueue(subArray);
                                }
                            }
                            else
                            {
                                MicSamples = audRecorder.Read(pcm16, 0, readSize);
                                for (int x = 0; x < MicSamples; x++)
                                {
                                    // AudioRecord.Read on shorts returns the total count of
                                    // values, interleaved for stereo; MicSamples is divided
                                    // afterwards to give frames.
                                    MicData[x] = pcm16[x] / 32768.0f;
                                    sum += MicData[x] * MicData[x];
                                }
                                sum /= MicSamples;
                                MicLevel = (float)Math.Sqrt(sum);
                                MicSamples /= audRecorder.ChannelCount;
                                if (Recording)
                                {
                                    float[] subArray = new float[MicSamples * audRecorder.ChannelCount];
                                    Array.Copy(MicData, 0, subArray, 0, subArray.Length);
                                    Ringbuffer.Enqueue(subArray);
                                }

                            }

                            // BufferSize is a running total of MicSamples across all reads.
                            BufferSize += MicSamples;
                            volumeData[volumeDataIndex++] = MicLevel;
                            if (volumeDataIndex >= 30)
                                volumeDataIndex = 0;
                            sum = 0;
                            // The background level is the root mean square of the 30 stored
                            // levels, and unfilled slots count as zero. Example: after three reads
                            // at 0.3, (3 * 0.09) / 30 = 0.009, and its square root is about 0.095.
                            for (int x = 0; x < volumeData.Length; x++)
                            {
                                sum += volumeData[x] * volumeData[x];
                            }
                            sum /= 30;
                            MicBackgroundLevel = (float)Math.Sqrt(sum);
                        }
                    }
                );
            }
        }
	}
}
