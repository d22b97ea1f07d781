/*
 * Defines a 55 by 55 solid whose look follows the session flag "evilmode" and which bursts into
 * Pearticles when dashed into. While evil it fires a Pearticle at the player every two seconds if
 * the player is within 200 units. Dashing into it spawns a ring of particles and removes it, and
 * Render moves both images into HUD space.
 */
using System;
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
	[CustomEntity( "Fendevo/HDThing" )]
	class PeaGuy : Solid {

        Image image;
        Image evilImage;

        public PeaGuy(EntityData data, Vector2 offset)
            : base(data.Position + offset, 55, 55, false) {

            AddTag(Tags.HUD);


            Add( image = new Image( GFX.Game[ "CrossroadContest24/MelriRex/peaguy" ] ) );
            Add( evilImage = new Image( GFX.Game[ "CrossroadContest24/MelriRex/peaguy_evil" ] ) );

            image.Scale = Vector2.One / 4;
            evilImage.Scale = Vector2.One / 4;

            OnDashCollide = OnDashed;

        }

        public override void Awake(Scene scene) {
            base.Awake( scene );

            setimage();
        }

        public void setimage() {
            if(SceneAs<Level>().Session.GetFlag( "evilmode" )) {
                image.Visible = false;
                evilImage.Visible = true;
            } else {
                evilImage.Visible = false;    
                image.Visible = true;
            }
        }

        public override void Update() {
            base.Update();

            // Checked every frame so the look follows the flag as soon as it changes, for example
            // after PeaKing.Kill sets it.
            setimage();

            if(evilImage.Visible && Scene.OnInterval(2) && Scene.Tracker.GetEntity<Player>() is Player p ) {
                if (Vector2.Distance(p.Position, this.Position) > 200) return;

                // SafeNormalize yields a unit vector toward the player, so every shot flies at the
                // same speed.
                Vector2 direction = Calc.SafeNormalize( p.Position - Center );

                // image.Visible is false in evil mode, so these particles are unsafe and kill the
                // player on contact.
                Scene.Add(new Pearticle(Center, direction, image.Visible));
            }
        }

        public override void Render() {
            image.RenderPosition = (Position - SceneAs<Level>().Camera.Position) * 6;
            evilImage.RenderPosition = image.RenderPosition;
            base.Render();
        }

        public DashCollisionResults OnDashed(Player player, Vector2 direction) {
            Die();
            return DashCollisionResults.NormalCollision;
        }

        public void Die() {

            // The ring spacing follows the mode: 10 degree steps give 36 harmless particles, 60
            // degree steps give 6 lethal ones.
            for ( int i = 0; i < 360; i += image.Visible ? 10 : 60 ) {
                Scene.Add( new Pearticle( Center, Calc.AngleToVector( i / 360f * 2 * (float)Math.PI, 1 ), image.Visible ) );
            }

            RemoveSelf();
        }
    }
}
