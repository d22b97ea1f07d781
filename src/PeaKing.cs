/*
 * Defines an 85 by 85 solid whose state lives in session flags: normal, squashed after Kill, or
 * happy and passable after Appease. Added restores the state from the flags, with "appeased"
 * taking priority over "killed". Kill also sets "evilmode", which PeaGuy reads to turn hostile,
 * and Appease clears it again. All three images share one position in HUD space.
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
	[CustomEntity("Fendevo/PeaKing")]
	class PeaKing : Solid {

        public Image image;
        public Image deadImage;
        public Image happyImage;

        /// <summary>
        /// The dead form sits 63.75 units lower, so its quartered hitbox, 21.25 high, ends at the
        /// same bottom edge as the full body.
        /// </summary>
        const float SquishHeight = 85f * 3f / 4f;

		public PeaKing(EntityData data, Vector2 offset)
            : base(data.Position + offset, 85, 85, false) {

            AddTag(Tags.HUD);

            Add( image = new Image( GFX.Game[ "CrossroadContest24/MelriRex/ping"] ) );
            Add( deadImage = new Image( GFX.Game[ "CrossroadContest24/MelriRex/ping_dead"] ) );
            Add( happyImage = new Image( GFX.Game[ "CrossroadContest24/MelriRex/ping_happy"] ) );

            deadImage.Visible = happyImage.Visible = false;

            image.Scale = Vector2.One / 4;
            deadImage.Scale = Vector2.One / 4;
            // The dead sprite is squashed to a quarter of the others' height, matching the
            // quartered hitbox.
            deadImage.Scale.Y = 1f / 16f;
            happyImage.Scale = Vector2.One / 4;

        }

        public override void Added( Scene scene ) {
            base.Added( scene );

            if ((scene as Level).Session.GetFlag("appeased")) {
                image.Visible = false;
                deadImage.Visible = false;
                happyImage.Visible = true;
                Collidable = false;
            } else if ((scene as Level).Session.GetFlag("killed")) {
                image.Visible = false;
                deadImage.Visible = true;
                happyImage.Visible = false;
                Collidable = true;
                // Lowering by three quarters of 85 and cutting the height to a quarter leaves a flat
                // body on the floor; the hitbox becomes 21.25 high.
                Y += SquishHeight;
                Collider.Height /= 4f;
            } else {
                image.Visible = true;
                deadImage.Visible = false;
                happyImage.Visible = false;
                Collidable = true;
           }
        }



        public void Kill() {

            // The flag check keeps a second call from lowering and shrinking the body again or
            // repeating the textbox.
            if (SceneAs<Level>().Session.GetFlag("killed")) return;

            Scene.Add( new Textbox( "CrossroadContest24_MelriRex_peacan2" ) );

            image.Visible = false;
            deadImage.Visible = true;
            happyImage.Visible = false;

            Collidable = true;
            Y += SquishHeight;
            Collider.Height /= 4f;
            SceneAs<Level>().Session.SetFlag("killed", true );
            SceneAs<Level>().Session.SetFlag("evilmode", true );

        }
        public void Appease() {
            // Raising the body only when it is shown dead undoes the drop made by Kill or Added.
            if (deadImage.Visible)
                Y -= SquishHeight;
            image.Visible = false;
            deadImage.Visible = false;
            happyImage.Visible = true;
            Collidable = false;
            SceneAs<Level>().Session.SetFlag("appeased", true);
            SceneAs<Level>().Session.SetFlag("evilmode", false );
        }

		public override void Render() {
            // The camera-relative world position is scaled by 6 to reach HUD coordinates.
            image.RenderPosition = happyImage.RenderPosition = deadImage.RenderPosition = (Position - SceneAs<Level>().Camera.Position) * 6;
			base.Render();
		}
	}
}
