/*
 * Defines a small projectile that moves by dir times 100 units per second and removes itself on
 * entering a solid. Unsafe ones kill the player on contact; the safe value also picks the sprite.
 */
using Celeste;
using Celeste.Mod.Fendevo.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using On.Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.Fendevo.Entities {
    class Pearticle : Entity {

        Image image;
        Image image2;

        bool safe;

        Vector2 dir;

        /// <summary>
        /// Records whether the particle was inside a solid last frame, so particles spawned inside
        /// one, such as at PeaGuy's centre, can fly out and vanish only on entering a solid from
        /// open space.
        /// </summary>
        bool wasInSolid = false;

        public Pearticle( Vector2 location, Vector2 dir, bool safe = false ) {

            this.safe = safe;

            Position = location;
            this.dir = dir;

            AddTag( Tags.HUD );

            Collider = new Hitbox( 2f, 2f, 0, 0 );

            Add( image = new Image( GFX.Game[$"CrossroadContest24/MelriRex/onepea{(safe ? "" : "_evil")}"] ) );

            image.Scale = Vector2.One / 16;
        }

        public override void Awake(Scene scene) {
            base.Awake(scene);
            wasInSolid = CollideCheck<Solid>();
        }

        public override void Update() {
            base.Update();

            Position += dir * Engine.DeltaTime * 100f;

            if( !wasInSolid && CollideCheck<Solid>() ) {
                RemoveSelf();
            }

            // The player is found through the tracker rather than the collision, so the kill
            // reaches whichever player the tracker returns.
            if( !safe && CollideCheck<Player>() ) {
                Scene.Tracker.GetEntity<Player>()?.Die(Vector2.Zero);
            }

            wasInSolid = CollideCheck<Solid>();
        }

        public override void Render() {
            image.RenderPosition = (Position - SceneAs<Level>().Camera.Position) * 6;
            base.Render();
        }

    }
}
