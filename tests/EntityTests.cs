/*
 * Runs the mod's entities on the stub level and checks what they do. Each test builds a fresh
 * level through NewLevel, places entities by their registered names, steps frames and then checks
 * positions, speeds, sprites, session flags and which entities are still in the scene. Entities
 * added by Place or Add only join the level at the next Update, so most tests step once before
 * acting on them. The entity registry, Input.MoveY, the Invincible assist, GFX.Game and the dialog
 * texts are static and shared between tests, so NewLevel sets them again each time. With
 * Engine.DeltaTime at 1/60, 60 steps make one second.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste;
using Celeste.Mod.Fendevo;
using Celeste.Mod.Fendevo.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Celeste.Mod.Fendevo.Tests {
	// Each test runs the mod as the game joins it: the module registered, entities placed by name
	// on a level with a floor (top at 200, from 0 to 400), frames stepped.
	public class EntityTests {

		/// <summary>
		/// CallerFilePath fills file with this source file's full path, so "../.." climbs from the
		/// file name to its folder and then to that folder's parent: /repo/tests/EntityTests.cs
		/// gives /repo, where the assets are read. Register overwrites the registry entries, so
		/// calling it in every test adds no duplicates.
		/// </summary>
		static Level NewLevel([CallerFilePath] string file = "") {
			string root = Path.GetFullPath(Path.Combine(file, "../.."));
			GFX.Game = new Atlas(Path.Combine(root, "Graphics/Atlases/Gameplay"));
			Dialog.Load(Path.Combine(root, "Dialog/English.txt"));
			new FendevoModule().Register();
			// Input.MoveY and the Invincible assist are static and would otherwise carry over from
			// an earlier test.
			Input.MoveY = 0;
			SaveData.Instance.Assists.Invincible = false;
			Level level = new Level();
			// The floor spans x 0 to 400 and y 200 to 220. A Player at y 200, whose hitbox reaches
			// 11 up from its position, stands on it because OnGround checks one pixel lower, where
			// 190 to 201 overlaps 200.
			level.Add(new Solid(new Vector2(0, 200), 400, 20, true));
			return level;
		}

		/// <summary>
		/// Names gain the "Fendevo/" prefix and the safe value is always stored, as a bool. The
		/// entity is only queued and joins at the next Update.
		/// </summary>
		static T Place<T>(Level level, string name, float x, float y, bool safe = false) where T : Entity {
			EntityData data = new EntityData { Name = "Fendevo/" + name, Position = new Vector2(x, y) };
			data.Values["safe"] = safe;
			return (T)level.LoadEntity(data, Vector2.Zero);
		}

		static T Add<T>(Level level, T entity) where T : Entity {
			level.Add(entity);
			return entity;
		}

		static void Step(Level level, int frames) {
			for (; frames > 0; frames--) level.Update();
		}

		/// <summary>
		/// Throws unless exactly one Image is visible. Returns the last path segment, so a path
		/// ending in "/peaguy" gives "peaguy".
		/// </summary>
		static string Sprite(Entity entity) {
			return entity.Components.OfType<Image>().Single(image => image.Visible).Texture.AtlasPath.Split('/').Last();
		}

		[Fact]
		public void RegisteringTheModuleMakesEveryEntityPlaceable() {
			Level level = NewLevel();
			Assert.IsType<PeaCan>(Place<Entity>(level, "PeaCan", 50, 200));
			Assert.IsType<PeaGuy>(Place<Entity>(level, "HDThing", 100, 145));
			Assert.IsType<PeaKing>(Place<Entity>(level, "PeaKing", 200, 115));
			Assert.IsType<PeamController>(Place<Entity>(level, "PeamController", 0, 0));
		}

		[Fact]
		public void CanShowsItsHintOnceIsPersistentWhileHeldAndLandsWhenThrown() {
			Level level = NewLevel();
			Player player = Add(level, new Player(new Vector2(100, 200)));
			PeaCan can = Place<PeaCan>(level, "PeaCan", 110, 200);
			// One step lets both entities join before the pickup. The can must be Persistent while
			// held and lose that tag once it is released.
			Step(level, 1);
			Assert.True(can.Hold.Pickup(player));
			Assert.Equal(Tags.Persistent, can.Tag & Tags.Persistent);
			Step(level, 1);
			player.Holding.Release(Vector2.UnitX);
			Assert.Equal(new Vector2(200, -80), can.Speed);
			Assert.Equal(0, can.Tag & Tags.Persistent);
			// 120 frames are two seconds, enough for the can to land and for cannotHoldTimer, set
			// by Release, to run down, so the second pickup succeeds. The hint textbox must still
			// exist only once.
			Step(level, 120);
			Assert.True(can.OnGround() && can.Speed.Y == 0 && can.X > 130);
			Assert.True(can.Hold.Pickup(player));
			Step(level, 1);
			Assert.True(level.Session.GetFlag("firstup"));
			Assert.Single(level.Entities.OfType<MiniTextbox>());
		}

		[Fact]
		public void UnsafeCanKillsTheKingAndSafeCanAppeasesIt() {
			foreach (bool safe in new[] { false, true }) {
				Level level = NewLevel();
				// evilmode starts equal to safe. Killing the king must leave the flag on and
				// appeasing must leave it off, so both outcomes have to change it.
				level.Session.SetFlag("evilmode", safe);
				Player player = Add(level, new Player(new Vector2(100, 200)));
				PeaKing king = Place<PeaKing>(level, "PeaKing", 150, 115);
				PeaCan can = Place<PeaCan>(level, "PeaCan", 110, 200, safe);
				Step(level, 1);
				can.Hold.Pickup(player);
				Step(level, 1);
				player.Holding.Release(Vector2.UnitX);
				Step(level, 30);
				Assert.Equal(safe ? "ping_happy" : "ping_dead", Sprite(king));
				Assert.Equal(!safe, king.Collidable);
				Assert.Equal(!safe, level.Session.GetFlag("killed"));
				Assert.Equal(!safe, level.Session.GetFlag("evilmode"));
				Assert.Equal(!safe, level.Entities.OfType<Textbox>().Any(box => box.Text == Dialog.Clean("CrossroadContest24_MelriRex_peacan2")));
			}
			// An unthrown can that falls onto the king also kills it. OnCollideV settles the king
			// on a downward hit, and Place stores safe as false by default.
			Level fall = NewLevel();
			Place<PeaKing>(fall, "PeaKing", 150, 115);
			Place<PeaCan>(fall, "PeaCan", 190, 100);
			Step(fall, 30);
			Assert.True(fall.Session.GetFlag("killed"));
		}

		[Fact]
		public void EvilPeaGuyShootsThePlayerInRangeAndADashBurstsIt() {
			Level level = NewLevel();
			level.Session.SetFlag("evilmode");
			PeaGuy guy = Place<PeaGuy>(level, "HDThing", 150, 60);
			Player player = Add(level, new Player(new Vector2(390, 200)));
			// At x 390 the player stays out of the evil guy's reach for 150 frames (2.5 s) and no
			// pea appears. Moved to x 100, it must be dead within 180 frames.
			Step(level, 150);
			Assert.Equal("peaguy_evil", Sprite(guy));
			Assert.Empty(level.Entities.OfType<Pearticle>());
			player.X = 100;
			Step(level, 180);
			Assert.True(player.Dead);
			level.Session.SetFlag("evilmode", false);
			Step(level, 1);
			Assert.Equal("peaguy", Sprite(guy));

			foreach (bool evil in new[] { false, true }) {
				level = NewLevel();
				level.Session.SetFlag("evilmode", evil);
				guy = Place<PeaGuy>(level, "HDThing", 150, 145);
				player = Add(level, new Player(new Vector2(120, 200)));
				Step(level, 1);
				// Dash sets 240 px/s along +X for 0.15 s, about nine frames of 4 pixels each. A
				// hit in the dash state calls the guy's OnDashCollide, after which the guy must be
				// gone, leaving 6 peas if evil and 36 otherwise.
				player.Dash(Vector2.UnitX);
				Step(level, 10);
				Assert.Null(guy.Scene);
				Assert.Equal(evil ? 6 : 36, level.Tracker.CountEntities<Pearticle>());
			}
		}

		[Fact]
		public void HoldingDownWhileCrouchedBoostsOnlyWithThePeamFlag() {
			Level level = NewLevel();
			PeamController controller = Place<PeamController>(level, "PeamController", 0, 0);
			Player player = Add(level, new Player(new Vector2(100, 200)));
			Input.MoveY = 1;
			// On the floor with MoveY at 1 the player counts as Ducking, yet without the peam flag
			// 60 frames leave it at y 200.
			Step(level, 60);
			Assert.Equal(200, player.Y);
			level.Session.SetFlag("peam");
			Step(level, 60);
			Assert.True(player.Y < 195);
			Assert.NotEmpty(level.Entities.OfType<Pearticle>());
			Assert.All(level.Entities.OfType<Pearticle>(), pea => Assert.Equal("onepea", Sprite(pea)));
			Input.MoveY = 0;
			Step(level, 1);
			Assert.False(controller.boosting);
		}

		[Fact]
		public void HudSpritesRenderAtTheirScreenPosition() {
			Level level = NewLevel();
			level.Camera.Position = new Vector2(10, 20);
			Place<Entity>(level, "PeaCan", 50, 200);
			Place<Entity>(level, "HDThing", 100, 145);
			Place<Entity>(level, "PeaKing", 200, 115);
			Add(level, new Pearticle(new Vector2(30, 100), Vector2.UnitX));
			Step(level, 1);
			level.Render();
			foreach (Entity entity in level.Entities) {
				foreach (Image image in entity.Components.OfType<Image>()) {
					// Each image must sit at six times its entity's offset from the camera: the
					// can at (50, 200) with the camera at (10, 20) gives (240, 1080).
					Assert.Equal((entity.Position - level.Camera.Position) * 6, image.RenderPosition);
				}
			}
		}

		[Fact]
		public void ASecondControllerOrACanNearAnotherOfTheSameKindIsRemoved() {
			Level level = NewLevel();
			Entity can = Place<Entity>(level, "PeaCan", 100, 200);
			Entity controller = Place<Entity>(level, "PeamController", 0, 0);
			Step(level, 1);
			Entity same = Place<Entity>(level, "PeaCan", 110, 200);
			Entity other = Place<Entity>(level, "PeaCan", 110, 200, true);
			Entity second = Place<Entity>(level, "PeamController", 10, 0);
			// The three late entities join in this Update. Scene.Update handles removals after
			// every Added and Awake call, so a removal queued there takes effect in the same step,
			// and Removed sets Scene to null. The can of the same kind 10 px away must go, while
			// the safe one stays.
			Step(level, 1);
			Assert.All(new[] { can, controller, other }, entity => Assert.NotNull(entity.Scene));
			Assert.All(new[] { same, second }, entity => Assert.Null(entity.Scene));
		}

		[Fact]
		public void SpringsLaunchTheCanOnlyTheWayTheyFaceAndWallsSendItBack() {
			Level level = NewLevel();
			// Each spring with a can at rest, which it launches, then with a can moving the way it
			// faces, which it refuses.
			var cases = new[] {
				(Spring.Orientations.Floor, new Vector2(0, -100), new Vector2(0, -160)),
				(Spring.Orientations.WallLeft, new Vector2(50, 0), new Vector2(220, -80)),
				(Spring.Orientations.WallRight, new Vector2(-50, 0), new Vector2(-220, -80)),
			};
			// Six cans, the three cases twice, 50 px apart from x 30. Floor springs sit at y 200
			// and wall springs at y 194. The first three cans start at rest and the last three
			// move the way their spring faces.
			PeaCan[] cans = cases.Concat(cases).Select((test, i) => {
				Add(level, new Spring(new Vector2(30 + 50 * i, test.Item1 == Spring.Orientations.Floor ? 200 : 194), test.Item1));
				PeaCan can = Place<PeaCan>(level, "PeaCan", 30 + 50 * i, 200);
				can.Speed = i < 3 ? Vector2.Zero : test.Item2;
				return can;
			}).ToArray();
			Add(level, new Solid(new Vector2(390, 100), 10, 100, true));
			PeaCan thrown = Place<PeaCan>(level, "PeaCan", 380, 200, true);
			thrown.Speed = new Vector2(200, 0);
			Step(level, 1);
			for (int i = 0; i < cans.Length; i++) {
				// Only the resting cans must take their case's launch speed; for example, a can at
				// rest on a WallLeft spring must get (220, -80).
				Assert.Equal(i < 3, cans[i].Speed == cases[i % 3].Item3);
			}
			Step(level, 5);
			// OnCollideH multiplies Speed.X by -0.4, so the can thrown at 200 px/s into the wall
			// at x 390 must be heading left afterwards.
			Assert.True(thrown.Speed.X < 0);
		}

		[Fact]
		public void ACanSquishedAgainstAWallDiesUnlessInvincible() {
			foreach (bool invincible in new[] { false, true }) {
				Level level = NewLevel();
				SaveData.Instance.Assists.Invincible = invincible;
				Player player = Add(level, new Player(new Vector2(100, 200)));
				PeaCan can = Place<PeaCan>(level, "PeaCan", 100, 200);
				// The wall spans x 104 to 114 and the pusher x 86 to 96, both from y 170 to 188.
				// The held can is kept 12 above the player, at (100, 188).
				Add(level, new Solid(new Vector2(104, 170), 10, 18, true));
				Solid pusher = Add(level, new Solid(new Vector2(86, 170), 10, 18, true));
				Step(level, 1);
				can.Hold.Pickup(player);
				Step(level, 1);
				// One pixel of push. The can caught against the wall must then be dead and
				// dropped, or, with Invincible on, still held and able to be picked up again.
				pusher.MoveH(1);
				Step(level, 10);
				Assert.Equal(!invincible, can.dead);
				Assert.Equal(invincible, player.Holding == can.Hold);
				Assert.Equal(invincible, can.Hold.Pickup(player));
			}
		}

		[Fact]
		public void ACanSlidesOffLedgesAndKeepsThePlatformSpeedWhenItStops() {
			Level level = NewLevel();
			Add(level, new Solid(new Vector2(100, 150), 100, 10, true));
			Solid platform = Add(level, new Solid(new Vector2(250, 150), 80, 10, true));
			PeaCan right = Place<PeaCan>(level, "PeaCan", 202, 150);
			PeaCan left = Place<PeaCan>(level, "PeaCan", 98, 150);
			PeaCan carried = Place<PeaCan>(level, "PeaCan", 290, 150);
			Step(level, 1);
			// Each MoveH(1) carries the riding can one pixel and sets its LiftSpeed to 1 / (1/60)
			// = 60 px/s for the 0.16 s grace time. Ten steps take it from 290 to 300.
			for (int i = 0; i < 10; i++) {
				platform.MoveH(1);
				level.Update();
			}
			Assert.Equal(300, carried.X);
			Assert.True(right.X > 202 && left.X < 98);
			Step(level, 10);
			// After the platform stops, the carried can must keep moving right.
			Assert.True(carried.Speed.X > 0 && carried.Y < 150);
		}

		[Fact]
		public void KingStateIsRestoredFromFlagsAndKilledOnce() {
			Level level = NewLevel();
			level.Session.SetFlag("killed");
			PeaKing king = Place<PeaKing>(level, "PeaKing", 150, 115);
			Step(level, 1);
			king.Kill();
			Step(level, 1);
			Assert.Equal("ping_dead", Sprite(king));
			// The killed king must rest with its bottom on the floor at 200 and a hitbox 85/4 =
			// 21.25 tall. Since killed was already set, no textbox appears.
			Assert.Equal(200, king.Bottom);
			Assert.Equal(85 / 4f, king.Collider.Height);
			Assert.Empty(level.Entities.OfType<Textbox>());

			level.Session.SetFlag("appeased");
			king = Place<PeaKing>(level, "PeaKing", 150, 115);
			Step(level, 1);
			Assert.Equal("ping_happy", Sprite(king));
			// With appeased set, the king must come back happy, at its placed y and not
			// collidable.
			Assert.Equal(115, king.Y);
			Assert.False(king.Collidable);
		}

		[Fact]
		public void AnInterruptedOrShortCrouchDoesNotBoost() {
			Level level = NewLevel();
			PeamController controller = Place<PeamController>(level, "PeamController", 0, 0);
			level.Session.SetFlag("peam");
			Add(level, new Player(new Vector2(100, 200)));
			// Down for 47 frames (under 0.8 s), up for one, then down for 47 more. The 94 frames
			// held in total give no boost, so the crouch time doesn't carry across the release.
			foreach (int down in new[] { 1, 0, 1 }) {
				Input.MoveY = down;
				Step(level, down == 1 ? 47 : 1);
				Assert.False(controller.boosting);
			}
		}

		[Fact]
		public void APeaLeavesTheSolidItStartsInAndVanishesInTheNextOneAndSafePeasAreHarmless() {
			Level level = NewLevel();
			Add(level, new Solid(new Vector2(0, 100), 20, 20, true));
			Add(level, new Solid(new Vector2(60, 100), 20, 20, true));
			// The pea starts inside the first solid at (10, 110) heading +X. It must survive
			// leaving that solid and vanish once it enters the solid at x 60.
			Pearticle pea = Add(level, new Pearticle(new Vector2(10, 110), Vector2.UnitX));
			Player player = Add(level, new Player(new Vector2(200, 200)));
			// A safe pea placed inside the player's hitbox (x 196 to 204, y 189 to 200) must not
			// kill the player.
			Add(level, new Pearticle(new Vector2(198, 195), Vector2.UnitX, true));
			Step(level, 20);
			Assert.NotNull(pea.Scene);
			Assert.False(player.Dead);
			Step(level, 20);
			Assert.Null(pea.Scene);
		}
	}
}
