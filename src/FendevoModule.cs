/*
 * The mod's module, which the loader registers; its Load and Unload do nothing.
 */
namespace Celeste.Mod.Fendevo {
	public class FendevoModule : EverestModule {

		public override void Load() {
		}

		public override void Unload() {
		}
	}
}
