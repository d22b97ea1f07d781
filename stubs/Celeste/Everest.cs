// Stand-in for the game's mod loader (Everest): the module base class that registers a mod's custom
// entities, and placeholders for the hook library's namespaces. It draws and plays nothing.
using System;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.Entities {
	[AttributeUsage(AttributeTargets.Class)]
	public class CustomEntityAttribute : Attribute {
		public readonly string[] IDs;

		public CustomEntityAttribute(params string[] ids) {
			IDs = ids;
		}
	}
}

namespace Celeste.Mod {
	public abstract class EverestModule {
		public abstract void Load();

		public abstract void Unload();

		// Records every custom entity of the module's assembly under each of its names, then loads.
		public void Register() {
			foreach (Type type in GetType().Assembly.GetTypes()) {
				foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>()) {
					foreach (string id in attribute.IDs) {
						Level.EntityLoaders[id] = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
					}
				}
			}
			Load();
		}
	}
}

// The mod imports these namespaces of the loader's hook library, which no registry serves, and calls
// nothing from them; each holds one placeholder so that the imports resolve.
namespace On.Celeste {
	internal class HookPlaceholder {
	}
}

namespace MonoMod.Cil {
	internal class HookPlaceholder {
	}
}

namespace MonoMod.RuntimeDetour {
	internal class HookPlaceholder {
	}
}

namespace MonoMod.Utils {
	internal class HookPlaceholder {
	}
}
