/*
 * Defines a can that the player can pick up, carry and throw, with its own gravity, ledge sliding,
 * platform momentum and spring handling. A Holdable component links it to the player: pickup and
 * release set its speed and tags, and the Holdable reads and writes Speed through the getter and
 * setter. Each Update applies ground or air physics to Speed and then moves by it, passing the
 * collision callbacks. The sprite draws in HUD space, so Render converts the world position every
 * frame. A squish with no room to wiggle calls Die, which makes the player drop the can and hides
 * the sprite.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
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
	[CustomEntity("Fendevo/PeaCan")]
	[Tracked(false)]
	partial class PeaCan : Actor {

        public static ParticleType P_Impact;

        public Vector2 Speed;
		public Holdable Hold;
		private Image image;
        private Image image2;
		public bool dead;
		public Level Level;

		public Collision onCollideH;
		public Collision onCollideV;

		public float noGravityTimer;
		public Vector2 prevLiftSpeed;
		public Vector2 previousPosition;

		public bool shattering;
        public float hardVerticalHitSoundCooldown;

		public BirdTutorialGui tutorialGui;

		public float tutorialTimer;

        public bool safe;

		public PeaCan(EntityData data, Vector2 offset)
            : base(data.Position + offset) {

            previousPosition = Position;
			base.Depth = 100;
			// The hitbox spans 8 wide and 10 tall, centred on X and ending at Position, so
			// Position marks the bottom middle of the can.
			base.Collider = new Hitbox(8f, 10f, -4f, -10f);
			base.Add(Hold = new Holdable(0.1f));
			Hold.PickupCollider = new Hitbox(16f, 22f, -8f, -16f);
			Hold.SlowFall = false;
			Hold.SlowRun = true;
			Hold.OnPickup = OnPickup;
			Hold.OnRelease = OnRelease;
			Hold.OnHitSpring = HitSpring;
			Hold.SpeedGetter = () => Speed;
			onCollideH = OnCollideH;
			onCollideV = OnCollideV;
			LiftSpeedGraceTime = 0.1f;
			base.Add(new VertexLight(base.Collider.Center, Color.White, 1f, 32, 64));
			base.Add(new MirrorReflection());
            Hold.SpeedSetter = (Vector2 speed) => Speed = speed;

            safe = data.Bool("safe");

			// The "safe" value picks the sprite variant and also decides which cans count as
			// duplicates in Awake.
			base.Add(image = new Image(GFX.Game[$"CrossroadContest24/MelriRex/peacan{(safe ? "_safe" : "")}"]));
			image.JustifyOrigin(new Vector2(0.5f, 0.8f));

			// Assigning Tag replaces any earlier tags, so it must come before the AddTag calls;
			// the HUD tag makes the image draw in screen space, which Render and the 1/16 scale
			// rely on.
			base.Tag = (Tags.TransitionUpdate);
			base.AddTag((Tags.Global));
			base.AddTag((Tags.HUD));

			image.Scale = Vector2.One / 16f;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level = SceneAs<Level>();
        }

        public override void Awake(Scene scene) {
            base.Awake(scene);

            // Removes this can when a can added before it, with the same safe value, sits within
            // 20 units, so only the first of a close pair is kept.
            foreach(PeaCan p in scene.Tracker.GetEntities<PeaCan>()) {
                if (p == this) break;

                if (p.safe != safe) continue;

                if (Vector2.Distance(p.Position, Position) < 20) {
                    RemoveSelf();
                }
            }
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Update() {
			base.Update();
			if (dead) {
				return;
			}

			hardVerticalHitSoundCooldown -= Engine.DeltaTime;
			base.Depth = 100;

			if (Hold.IsHeld) {
				prevLiftSpeed = Vector2.Zero;
			} else {
				if (base.OnGround(1)) {
					// Slides off ledges: with no ground 3 units to the right the target is 20,
					// with ground on both sides it is 0, and with ground only to the right it is
					// -20, so the can drifts toward the open side.
					float target = !base.OnGround(Position + Vector2.UnitX * 3f, 1) ? 20f : (base.OnGround(Position - Vector2.UnitX * 3f, 1) ? 0f : (-20f));
					Speed.X = Calc.Approach(Speed.X, target, 800f * Engine.DeltaTime);
					Vector2 liftSpeed = base.LiftSpeed;
					// When the carrying platform has just stopped, the can keeps the platform's
					// last speed; downward motion is dropped and upward motion scaled by 0.6, so
					// (50, -100) becomes (50, -60), and a purely sideways one gets a -60 hop.
					if (liftSpeed == Vector2.Zero && prevLiftSpeed != Vector2.Zero) {
						Speed = prevLiftSpeed;
						prevLiftSpeed = Vector2.Zero;
						Speed.Y = Math.Min(Speed.Y * 0.6f, 0f);
						if (Speed.X != 0f && Speed.Y == 0f) {
							Speed.Y = -60f;
						}
						if (Speed.Y < 0f) {
							noGravityTimer = 0.15f;
						}
					} else {
						// Remembering the lift speed each grounded frame is what lets the branch
						// above notice the platform stopping.
						prevLiftSpeed = liftSpeed;
						if (liftSpeed.Y < 0f && Speed.Y < 0f) {
							Speed.Y = 0f;
						}
					}
				} else if (Hold.ShouldHaveGravity) {
					// Gravity is halved near the top of an arc, where vertical speed is within 30,
					// drag is halved while rising, and falling speed approaches 200.
					float gravity = 800f;
					if (Math.Abs(Speed.Y) <= 30f) {
						gravity *= 0.5f;
					}
					float airFriction = 350f;
					if (Speed.Y < 0f) {
						airFriction *= 0.5f;
					}
					Speed.X = Calc.Approach(Speed.X, 0f, airFriction * Engine.DeltaTime);
					if (noGravityTimer > 0f) {
						noGravityTimer -= Engine.DeltaTime;
					} else {
						Speed.Y = Calc.Approach(Speed.Y, 200f, gravity * Engine.DeltaTime);
					}
				}
				previousPosition = base.ExactPosition;
				base.MoveH(Speed.X * Engine.DeltaTime, onCollideH, null);
				base.MoveV(Speed.Y * Engine.DeltaTime, onCollideV, null);
			}
			if (!dead) {
				Hold.CheckAgainstColliders();
			}
		}

        /// <summary>
        /// Returns true when the spring launched the can; each orientation acts only when the can
        /// moves toward the spring or is still, and a held can is not launched.
        /// </summary>
        public bool HitSpring(Spring spring) {
			if (!Hold.IsHeld) {
				if (spring.Orientation == Spring.Orientations.Floor && Speed.Y >= 0f) {
					Speed.X *= 0.5f;
					Speed.Y = -160f;
					noGravityTimer = 0.15f;
					return true;
				}
				if (spring.Orientation == Spring.Orientations.WallLeft && Speed.X <= 0f) {
					// Wall springs first pull the can toward 5 below the spring's centre, by at
					// most 4 units, so it leaves at a steady height.
					MoveTowardsY(spring.CenterY + 5f, 4f, null);
					Speed.X = 220f;
					Speed.Y = -80f;
					noGravityTimer = 0.1f;
					return true;
				}
				if (spring.Orientation == Spring.Orientations.WallRight && Speed.X >= 0f) {
					MoveTowardsY(spring.CenterY + 5f, 4f, null);
					Speed.X = -220f;
					Speed.Y = -80f;
					noGravityTimer = 0.1f;
					return true;
				}
			}
			return false;
		}

		public override void Render() {
            // HUD-tagged entities draw at six times gameplay resolution, so the camera-relative
            // position is scaled by 6.
            image.RenderPosition = (Position - SceneAs<Level>().Camera.Position) * 6;
			base.Render();
		}

		public void ImpactParticles(Vector2 dir) {
            float direction;
            Vector2 position;
            Vector2 positionRange;

			if (dir.X > 0f) {
				direction = MathHelper.Pi;
				position = new Vector2(base.Right, base.Y - 4f);
				positionRange = (Vector2.UnitY * 6f);
			} else if (dir.X < 0f) {
				direction = 0f;
				position = new Vector2(base.Left, base.Y - 4f);
				positionRange = (Vector2.UnitY * 6f);
			} else if (dir.Y > 0f) {
				direction = -MathHelper.PiOver2;
				position = new Vector2(base.X, base.Bottom);
				positionRange = (Vector2.UnitX * 6f);
			} else {
				direction = MathHelper.PiOver2;
				position = new Vector2(base.X, base.Top);
				positionRange = (Vector2.UnitX * 6f);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool IsRiding(Solid solid) {
			// Only a can with no vertical speed counts as riding, so a thrown or bouncing can is
			// not carried by moving solids.
			if (Speed.Y == 0f) {
				return base.IsRiding(solid);
			}
			return false;
		}

		public override void OnSquish(CollisionData data) {
			// TrySquishWiggle tries nudging the can up to 3 units on each axis; it dies only when
			// that fails and the invincibility assist is off.
			if (!base.TrySquishWiggle(data, 3, 3) && !SaveData.Instance.Assists.Invincible) {
				Die();
			}
		}

		public void OnPickup() {
			Speed = Vector2.Zero;
			// Persistent keeps the can with the player across transitions while held; the session
			// flag limits the hint textbox to the first pickup.
			base.AddTag(Tags.Persistent);
            if(!SceneAs<Level>().Session.GetFlag("firstup")) {
                Scene.Add(new MiniTextbox("CrossroadContest24_MelriRex_peacan"));
                SceneAs<Level>().Session.SetFlag("firstup");
            }
        }

		public void OnRelease(Vector2 force) {
			base.RemoveTag(Tags.Persistent);
			// A purely sideways throw gets a slight upward part: a force of (1, 0) becomes (1,
			// -0.4) and a speed of (200, -80).
			if (force.X != 0f && force.Y == 0f) {
				force.Y = -0.4f;
			}
			Speed = force * 200f;
			if (Speed != Vector2.Zero) {
				noGravityTimer = 0.1f;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Die() {
			// The dead flag makes repeated calls harmless and halts Update; the huge cannot-hold
			// timer blocks regrabbing, and the very low depth draws the death effect above other
			// entities.
			if (!dead) {
				dead = true;
                Player player = Level.Tracker.GetEntity<Player>();
				player?.Drop();
				Hold.cannotHoldTimer = 100000f;
				
				Audio.Play("event:/char/madeline/death", Position);
				base.Add(new DeathEffect(Color.ForestGreen, base.Center - Position));
				image.Visible = false;
				base.Depth = -1000000;
				AllowPushing = false;
			}
		}
	}
}
