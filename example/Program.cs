// Plays the mod loader's and a map's part on the stand-in in stubs/Celeste: loads the mod from the
// current folder as the loader does, then places and drives its entities by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

// Takes the first trimmed line of everest.yaml that starts with "DLL:" and drops those four
// characters, so "DLL: bin/Mod.dll" gives "bin/Mod.dll". First throws if no line matches.
string dll = File.ReadLines("everest.yaml").Select(line => line.Trim()).First(line => line.StartsWith("DLL:"))[4..].Trim();
// Register fills Level.EntityLoaders from the assembly's attributes, so it must run before any
// "entity" command.
foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(dll)).GetTypes().Where(type => type.IsSubclassOf(typeof(EverestModule)))) {
	((EverestModule)Activator.CreateInstance(type)).Register();
}
Dialog.Load("Dialog/English.txt");
GFX.Game = new Atlas("Graphics/Atlases/Gameplay");
Level level = new Level();
List<Solid> solids = new List<Solid>();
Player player = null;
Console.WriteLine("registered: " + string.Join(", ", Level.EntityLoaders.Keys));

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	// A missing word throws FormatException, which the catch below reports. InvariantCulture makes
	// "1.5" parse in any locale.
	float Number(int i) => float.Parse(words.ElementAtOrDefault(i) ?? throw new FormatException("a number is missing"), CultureInfo.InvariantCulture);
	Vector2 At(int i) => new Vector2(Number(i), Number(i + 1));
	try {
		switch (words.FirstOrDefault()) {
		case null:
			break;
		case "solid":
			solids.Add(new Solid(At(1), Number(3), Number(4), true));
			// Solids are kept in the order they were added so that "move" can pick one by index:
			// "move 0 3 -1" moves the first one.
			level.Add(solids[^1]);
			break;
		case "spring":
			level.Add(new Spring(At(1), Enum.Parse<Spring.Orientations>(words[3], true)));
			break;
		case "player":
			level.Add(player = new Player(At(1)));
			break;
		case "entity":
			EntityData data = new EntityData { Name = words[1], Position = At(2) };
			// Each word after the name and both coordinates is split at its first '='. A word
			// without one becomes its own value, since pair[^1] is then pair[0]. Values stay
			// strings, which EntityData.Bool passes to Convert.ToBoolean.
			foreach (string[] pair in words.Skip(4).Select(word => word.Split('=', 2))) {
				data.Values[pair[0]] = pair[^1];
			}
			// LoadEntity only queues the entity; it joins the level at the next Update, which
			// comes from "step" or "move".
			level.LoadEntity(data, Vector2.Zero);
			break;
		case "flag":
			level.Session.SetFlag(words[1], words[2] == "on");
			break;
		case "down":
			Input.MoveY = words[1] == "on" ? 1 : 0;
			break;
		case "grab":
			level.Entities.SelectMany(entity => entity.Components).OfType<Holdable>().FirstOrDefault(hold => hold.Check(player))?.Pickup(player);
			break;
		case "throw":
			player.Holding?.Release(At(1));
			break;
		case "dash":
			player.Dash(At(1));
			break;
		case "move":
			Solid solid = solids[(int)Number(1)];
			// Moves one pixel per axis per frame, with an Update after each, until both counts
			// reach zero. "move 0 3 -1" moves (1, -1) and then (1, 0) twice, over three frames.
			for (int dx = (int)Number(2), dy = (int)Number(3); dx != 0 || dy != 0; level.Update()) {
				solid.MoveH(Math.Sign(dx));
				solid.MoveV(Math.Sign(dy));
				dx -= Math.Sign(dx);
				dy -= Math.Sign(dy);
			}
			break;
		case "camera":
			level.Camera.Position = At(1);
			break;
		case "step":
			for (int i = (int)Number(1); i > 0; i--) {
				level.Update();
			}
			break;
		case "show":
			level.Render();
			foreach (Entity entity in level.Entities) {
				Console.WriteLine($"{entity.GetType().Name} at {entity.Position}{(entity is Textbox box ? ": " + box.Text : "")}");
				foreach (Image image in entity.Components.OfType<Image>().Where(image => image.Visible)) {
					Console.WriteLine($"  {image.Texture.AtlasPath} at {image.RenderPosition}");
				}
			}
			Console.WriteLine($"flags: {string.Join(" ", level.Session.Flags)}; player dead: {player?.Dead}");
			break;
		default:
			Console.WriteLine($"unknown command: {words[0]}");
			break;
		}
	} catch (Exception e) {
		// LoadEntity calls the constructor through reflection, which wraps the constructor's
		// exceptions in TargetInvocationException, so the inner message is the entity's own.
		Console.WriteLine($"can't read '{line}': {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
	}
}
