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

		static Level NewLevel([CallerFilePath] string file = "") {
			string root = Path.GetFullPath(Path.Combine(file, "../.."));
			GFX.Game = new Atlas(Path.Combine(root, "Graphics/Atlases/Gameplay"));
			Dialog.Load(Path.Combine(root, "Dialog/English.txt"));
			new FendevoModule().Register();
			Input.MoveY = 0;
			SaveData.Instance.Assists.Invincible = false;
			Level level = new Level();
			level.Add(new Solid(new Vector2(0, 200), 400, 20, true));
			return level;
		}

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

		static string Sprite(Entity entity) {
			return entity.Components.OfType<Image>().Single(image => image.Visible).Texture.AtlasPath.Split('/').Last();
		}

		[Fact]
		public void UnsafeCanKillsTheKingAndSafeCanAppeasesIt() {
			foreach (bool safe in new[] { false, true }) {
				Level level = NewLevel();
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
			Level fall = NewLevel();
			Place<PeaKing>(fall, "PeaKing", 150, 115);
			Place<PeaCan>(fall, "PeaCan", 190, 100);
			Step(fall, 30);
			Assert.True(fall.Session.GetFlag("killed"));
		}
	}
}
