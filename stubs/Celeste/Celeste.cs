// Stand-in for the game Celeste: the level, the player and the game objects that the mod's entities
// use, with the plainest behaviour their callers need. It draws and plays nothing: no rendering,
// sound, input devices, room transitions or maps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
	public class Level : Scene {
		// Filled by EverestModule.Register: each custom entity name with its (EntityData, Vector2) constructor.
		public static readonly Dictionary<string, ConstructorInfo> EntityLoaders = new Dictionary<string, ConstructorInfo>();

		public Session Session = new Session();
		public Camera Camera = new Camera();

		public Entity LoadEntity(EntityData data, Vector2 offset) {
			if (!EntityLoaders.TryGetValue(data.Name, out ConstructorInfo constructor)) {
				throw new ArgumentException($"no entity is registered as {data.Name}");
			}
			Entity entity = (Entity)constructor.Invoke(new object[] { data, offset });
			Add(entity);
			return entity;
		}
	}

	public class Session {
		public readonly HashSet<string> Flags = new HashSet<string>();

		public bool GetFlag(string flag) {
			return Flags.Contains(flag);
		}

		public void SetFlag(string flag, bool value = true) {
			if (value) {
				Flags.Add(flag);
			} else {
				Flags.Remove(flag);
			}
		}
	}

	public class EntityData {
		public string Name;
		public Vector2 Position;
		public Dictionary<string, object> Values = new Dictionary<string, object>();

		public bool Bool(string key, bool defaultValue = false) {
			return Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value) : defaultValue;
		}
	}

	public class SaveData {
		public static SaveData Instance = new SaveData();
		public Assists Assists;
	}

	public struct Assists {
		public bool Invincible;
	}

	public static class Input {
		public static int MoveY;
	}

	public static class Audio {
		/// <summary>
		/// Plays nothing in this stub, whereas Celeste plays the sound event at the given position.
		/// </summary>
		public static void Play(string path, Vector2 position) {
		}
	}

	public delegate void Collision(CollisionData data);

	public struct CollisionData {
		public Vector2 Direction;
		public Solid Hit;
	}

	public class Actor : Entity {
		public float LiftSpeedGraceTime = 0.16f;
		public bool AllowPushing = true;
		Vector2 movementCounter, liftSpeed;
		float liftSpeedTimer;

		public Actor(Vector2 position) : base(position) {
		}

		public Vector2 ExactPosition => Position + movementCounter;

		// The speed of the solid that last carried or pushed it, kept for the grace time.
		public Vector2 LiftSpeed {
			get => liftSpeedTimer > 0f ? liftSpeed : Vector2.Zero;
			set {
				liftSpeed = value;
				liftSpeedTimer = LiftSpeedGraceTime;
			}
		}

		public override void Update() {
			base.Update();
			liftSpeedTimer -= Engine.DeltaTime;
		}

		/// <summary>
		/// The pusher argument is ignored in this stub; Celeste passes it on in the collision data
		/// it reports.
		/// </summary>
		public bool MoveH(float amount, Collision onCollide = null, Solid pusher = null) {
			movementCounter.X += amount;
			int move = (int)Math.Round(movementCounter.X);
			movementCounter.X -= move;
			return MoveExact(new Vector2(move, 0f), onCollide);
		}

		public bool MoveV(float amount, Collision onCollide = null, Solid pusher = null) {
			movementCounter.Y += amount;
			int move = (int)Math.Round(movementCounter.Y);
			movementCounter.Y -= move;
			return MoveExact(new Vector2(0f, move), onCollide);
		}

		// Moves a pixel at a time along one axis and stops at the first collidable solid.
		public bool MoveExact(Vector2 move, Collision onCollide) {
			Vector2 step = new Vector2(Math.Sign(move.X), Math.Sign(move.Y));
			for (int i = (int)Math.Abs(move.X + move.Y); i > 0; i--) {
				Solid hit = CollideFirst<Solid>(Position + step);
				if (hit != null) {
					onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit });
					return true;
				}
				Position += step;
			}
			return false;
		}

		public void MoveTowardsY(float target, float maxAmount, Collision onCollide = null) {
			MoveV(Calc.Approach(ExactPosition.Y, target, maxAmount) - ExactPosition.Y, onCollide);
		}

		public bool OnGround(int downCheck = 1) {
			return OnGround(Position, downCheck);
		}

		public bool OnGround(Vector2 at, int downCheck = 1) {
			return CollideCheck<Solid>(at + Vector2.UnitY * downCheck);
		}

		public virtual bool IsRiding(Solid solid) {
			return CollideCheck(solid, Position + Vector2.UnitY);
		}

		/// <summary>
		/// Removes the actor at once in this stub. Celeste's Actor first tries TrySquishWiggle and
		/// removes the actor only if that fails.
		/// </summary>
		public virtual void OnSquish(CollisionData data) {
			RemoveSelf();
		}

		// Moves to the nearest spot within the bounds that no solid takes.
		public bool TrySquishWiggle(CollisionData data, int wiggleX = 3, int wiggleY = 3) {
			Vector2[] free = (from x in Enumerable.Range(-wiggleX, 2 * wiggleX + 1)
							  from y in Enumerable.Range(-wiggleY, 2 * wiggleY + 1)
							  where !CollideCheck<Solid>(Position + new Vector2(x, y))
							  orderby Math.Abs(x) + Math.Abs(y)
							  select new Vector2(x, y)).ToArray();
			if (free.Length == 0) {
				return false;
			}
			Position += free[0];
			return true;
		}
	}

	public enum DashCollisionResults {
		NormalCollision
	}

	public class Solid : Entity {
		public Func<Player, Vector2, DashCollisionResults> OnDashCollide;

		/// <summary>
		/// The safe argument is ignored in this stub; Celeste stores it in the solid's Safe field.
		/// </summary>
		public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
			Collider = new Hitbox(width, height);
		}

		public void MoveH(float amount) {
			Move(new Vector2(amount, 0f));
		}

		public void MoveV(float amount) {
			Move(new Vector2(0f, amount));
		}

		// A pixel at a time: carries the actors riding it, pushes those in its way, and squishes
		// one that can't be pushed out of it.
		void Move(Vector2 amount) {
			Vector2 step = new Vector2(Math.Sign(amount.X), Math.Sign(amount.Y));
			for (int i = (int)Math.Abs(amount.X + amount.Y); i > 0; i--) {
				List<Actor> actors = Scene.Entities.OfType<Actor>().Where(actor => actor.AllowPushing).ToList();
				List<Actor> riders = actors.Where(actor => actor.IsRiding(this)).ToList();
				Position += step;
				List<Actor> pushed = actors.Where(actor => actor.CollideCheck(this, actor.Position)).ToList();
				List<(Actor, CollisionData)> squished = new List<(Actor, CollisionData)>();
				Collidable = false;
				foreach (Actor actor in pushed.Union(riders)) {
					actor.LiftSpeed = amount / Engine.DeltaTime;
					actor.MoveExact(step, data => {
						if (pushed.Contains(actor)) {
							squished.Add((actor, data));
						}
					});
				}
				Collidable = true;
				squished.ForEach(squish => squish.Item1.OnSquish(squish.Item2));
			}
		}
	}

	public class Spring : Entity {
		public enum Orientations {
			Floor, WallLeft, WallRight
		}

		public Orientations Orientation;

		public Spring(Vector2 position, Orientations orientation) : base(position) {
			Orientation = orientation;
			Collider = orientation == Orientations.Floor ? new Hitbox(16f, 6f, -8f, -6f)
				: new Hitbox(6f, 16f, orientation == Orientations.WallLeft ? 0f : -6f, -8f);
		}
	}

	public class Holdable : Component {
		public Hitbox PickupCollider;
		public bool SlowFall, SlowRun;
		public Action OnPickup;
		public Action<Vector2> OnRelease;
		public Func<Spring, bool> OnHitSpring;
		public Func<Vector2> SpeedGetter;
		public Action<Vector2> SpeedSetter;
		public float cannotHoldTimer;
		public Player Holder;
		readonly float cannotHoldDelay;

		public Holdable(float cannotHoldDelay) {
			this.cannotHoldDelay = cannotHoldDelay;
		}

		public bool IsHeld => Holder != null;
		public bool ShouldHaveGravity => !IsHeld;

		public override void Update() {
			cannotHoldTimer -= Engine.DeltaTime;
		}

		public void CheckAgainstColliders() {
			foreach (Spring spring in Entity.Scene.Tracker.GetEntities<Spring>()) {
				if (Entity.CollideCheck(spring, Entity.Position)) {
					OnHitSpring?.Invoke(spring);
				}
			}
		}

		public bool Check(Player player) {
			return PickupCollider.Overlaps(Entity.Position, player.Collider, player.Position);
		}

		public bool Pickup(Player player) {
			if (cannotHoldTimer > 0f) {
				return false;
			}
			Holder = player;
			player.Holding = this;
			OnPickup?.Invoke();
			return true;
		}

		public void Release(Vector2 force) {
			Holder.Holding = null;
			Holder = null;
			cannotHoldTimer = cannotHoldDelay;
			OnRelease?.Invoke(force);
		}
	}

	public class StateMachine {
		public int State;
	}

	public class Player : Actor {
		public const int StNormal = 0, StDash = 2;
		public StateMachine StateMachine = new StateMachine();
		public Vector2 Speed;
		public float varJumpTimer;
		public Holdable Holding;
		public bool Dead;
		float dashTimer;

		public Player(Vector2 position) : base(position) {
			Collider = new Hitbox(8f, 11f, -4f, -11f);
		}

		public bool Ducking => StateMachine.State == StNormal && OnGround() && Input.MoveY == 1;

		public void Dash(Vector2 direction) {
			StateMachine.State = StDash;
			dashTimer = 0.15f;
			Speed = Calc.SafeNormalize(direction) * 240f;
		}

		public void Drop() {
			Holding?.Release(Vector2.Zero);
		}

		/// <summary>
		/// Ignores the direction and dies even with the Invincible assist on or when already dead.
		/// Celeste's Player.Die does nothing in those cases, unless told to ignore invincibility,
		/// and starts a death sequence.
		/// </summary>
		public void Die(Vector2 direction) {
			Drop();
			Dead = true;
			RemoveSelf();
		}

		public override void Update() {
			base.Update();
			if (StateMachine.State == StDash && (dashTimer -= Engine.DeltaTime) <= 0f) {
				StateMachine.State = StNormal;
				Speed = Vector2.Zero;
			}
			if (StateMachine.State == StNormal && !OnGround()) {
				Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
			}
			MoveH(Speed.X * Engine.DeltaTime, OnCollide);
			MoveV(Speed.Y * Engine.DeltaTime, OnCollide);
			if (Holding != null) {
				Holding.Entity.Position = Position - Vector2.UnitY * 12f;
			}
		}

		void OnCollide(CollisionData data) {
			if (StateMachine.State == StDash) {
				data.Hit.OnDashCollide?.Invoke(this, data.Direction);
			}
			if (data.Direction.X != 0f) {
				Speed.X = 0f;
			} else {
				Speed.Y = 0f;
			}
		}
	}

	public class VertexLight : Component {
		/// <summary>
		/// Ignores every argument and gives no light, whereas Celeste's VertexLight keeps these
		/// values for its lighting.
		/// </summary>
		public VertexLight(Vector2 position, Color color, float alpha, int startFade, int endFade) {
		}
	}

	public class MirrorReflection : Component {
	}

	public class DeathEffect : Component {
		public DeathEffect(Color color, Vector2? offset) {
		}
	}

	public class Textbox : Entity {
		public string Text;

		public Textbox(string dialogId) {
			Text = Dialog.Clean(dialogId);
		}
	}

	public class MiniTextbox : Textbox {
		public MiniTextbox(string dialogId) : base(dialogId) {
		}
	}

	public static class Dialog {
		static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

		// Lines of "ID= text"; lines starting with # are comments.
		public static void Load(string file) {
			foreach (string[] pair in File.ReadLines(file).Where(line => !line.StartsWith('#') && line.Contains('=')).Select(line => line.Split('=', 2))) {
				texts[pair[0].Trim()] = pair[1].Trim();
			}
		}

		public static string Clean(string id) {
			return texts.TryGetValue(id, out string text) ? text : $"[missing dialog {id}]";
		}
	}

	public class BirdTutorialGui : Entity {
	}

	public class ParticleType {
	}
}
