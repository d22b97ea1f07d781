/*
 * Lets the player rise slowly while the session flag "peam" is set: holding down while ducking on
 * the ground in the normal state for more than 0.8 seconds starts a boost. During the boost the
 * player's vertical speed is held at -80 each frame and a harmless Pearticle trail drops every 0.1
 * seconds, until down is released or the state changes. The timer resets whenever the player stops
 * sitting or is missing.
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
	[CustomEntity( "Fendevo/PeamController" )]
    [Tracked( false )]
	class PeamController : Entity {

        public bool boosting = false;
        public float timer = 0f;
        public float downtime = 0f;
        public const float firstdowntime = 0.8f;
        public const float seconddowntime = 0.8f;
        public const float boostspeed = -80f;

        public PeamController(EntityData data, Vector2 offset) {

            AddTag(Tags.Global);
            downtime = firstdowntime;
        }

        public override void Awake(Scene scene) {
            base.Awake( scene );

            // Removes itself when the tracker counts more than one controller.
            if ( Scene.Tracker.CountEntities<PeamController>() > 1) RemoveSelf();
        }

        public override void Update() {
            base.Update();


            if( !SceneAs<Level>().Session.GetFlag("peam") ) return;

            Player player = Scene.Tracker.GetEntity<Player>();

            if ( player == null ) {
                boosting = false;
                timer = 0;
                return;
            }

            if ( boosting ) {

                player.Speed.Y = boostspeed;
                // Clearing the variable jump timer stops jump-hold handling from overriding the
                // forced upward speed.
                player.varJumpTimer = 0f;

                if( !PlayerDown( player ) ) {
                    boosting = false;
                }

                if ( Scene.OnInterval(0.1f) ) {
                    Scene.Add( new Pearticle( player.Position, Vector2.UnitY, true ) );
                }
            } else {


                if ( PlayerSitting( player ) ) {

                    timer += Engine.DeltaTime;

                    if(timer > downtime ) {

                        timer = 0;
                        boosting = true;
                        downtime = seconddowntime;
                    }

                } else {
                    timer = 0;
                }

            }
        }


        public bool PlayerSitting( Player player ) {

            return player.OnGround() && player.Ducking && PlayerDown( player );

        }

        public bool PlayerDown( Player player ) {

            // Input.MoveY is 1 while down is held, since Y grows downward.
            return Input.MoveY == 1 && player.StateMachine.State == Player.StNormal;

        }

    }
}
