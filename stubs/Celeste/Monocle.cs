// Stand-in for the game's engine (Monocle): entities, components, scenes and hitboxes, only as far
// as the mod and the host example call them. It draws and plays nothing.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle {
	public static class Engine {
		/// <summary>
		/// Fixed at 1/60 s in this stub, so every frame lasts exactly one sixtieth. Monocle's
		/// Engine.DeltaTime is the measured frame time scaled by the time rate.
		/// </summary>
		public const float DeltaTime = 1f / 60f;
	}

	public static class Calc {
		public static float Approach(float value, float target, float maxMove) {
			return value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);
		}

		public static Vector2 SafeNormalize(Vector2 vec) {
			return vec == Vector2.Zero ? vec : Vector2.Normalize(vec);
		}

		public static Vector2 AngleToVector(float angle, float length) {
			return new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;
		}
	}

	public static class Tags {
		public const int Global = 1, HUD = 2, Persistent = 4, TransitionUpdate = 8;
	}

	public class TrackedAttribute : Attribute {
		public TrackedAttribute(bool inherited = false) {
		}
	}

	public class Component {
		public Entity Entity;
		public bool Visible = true;

		public virtual void Added(Entity entity) {
			Entity = entity;
		}

		public virtual void Update() {
		}

		public virtual void Render() {
		}
	}

	public class Image : Component {
		public MTexture Texture;
		public Vector2 Position, Origin, Scale = Vector2.One;

		public Image(MTexture texture) {
			Texture = texture;
		}

		public Vector2 RenderPosition {
			get => Entity.Position + Position;
			set => Position = value - Entity.Position;
		}

		public void JustifyOrigin(Vector2 at) {
			Origin = new Vector2(Texture.Width * at.X, Texture.Height * at.Y);
		}
	}

	public class MTexture {
		public readonly string AtlasPath;
		public readonly int Width, Height;

		/// <summary>
		/// Reads only a width and height from the file and keeps no pixels, whereas Monocle's
		/// MTexture wraps a texture loaded through an atlas.
		/// </summary>
		public MTexture(string atlasPath, string file) {
			AtlasPath = atlasPath;
			byte[] header = new byte[24];
			using (FileStream stream = File.OpenRead(file)) {
				stream.ReadExactly(header);
			}
			Width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
			Height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
		}
	}

	public class Atlas {
		readonly string folder;

		public Atlas(string folder) {
			this.folder = folder;
		}

		public MTexture this[string path] => new MTexture(path, Path.Combine(folder, path + ".png"));
	}

	public static class GFX {
		public static Atlas Game;
	}

	public class Hitbox {
		public float Width, Height;
		public Vector2 Position;

		public Hitbox(float width, float height, float x = 0f, float y = 0f) {
			Width = width;
			Height = height;
			Position = new Vector2(x, y);
		}

		public Vector2 Center => Position + new Vector2(Width, Height) / 2f;

		public bool Overlaps(Vector2 at, Hitbox other, Vector2 otherAt) {
			Vector2 a = at + Position, b = otherAt + other.Position;
			return a.X < b.X + other.Width && b.X < a.X + Width && a.Y < b.Y + other.Height && b.Y < a.Y + Height;
		}
	}

	public class Camera {
		public Vector2 Position;
	}

	public class Entity {
		public Vector2 Position;
		public Hitbox Collider;
		public bool Collidable = true;
		public int Depth, Tag;
		public Scene Scene;
		public readonly List<Component> Components = new List<Component>();

		public Entity() {
		}

		public Entity(Vector2 position) {
			Position = position;
		}

		public float X { get => Position.X; set => Position.X = value; }
		public float Y { get => Position.Y; set => Position.Y = value; }
		public Vector2 Center => Position + Collider.Center;
		public float CenterY => Center.Y;
		public float Left => X + Collider.Position.X;
		public float Right => Left + Collider.Width;
		public float Top => Y + Collider.Position.Y;
		public float Bottom => Top + Collider.Height;

		public void AddTag(int tag) {
			Tag |= tag;
		}

		public void RemoveTag(int tag) {
			Tag &= ~tag;
		}

		public void Add(Component component) {
			Components.Add(component);
			component.Added(this);
		}

		public virtual void Added(Scene scene) {
			Scene = scene;
		}

		public virtual void Awake(Scene scene) {
		}

		public virtual void Removed(Scene scene) {
			Scene = null;
		}

		public virtual void Update() {
			foreach (Component component in Components.ToList()) {
				component.Update();
			}
		}

		public virtual void Render() {
			foreach (Component component in Components.Where(c => c.Visible)) {
				component.Render();
			}
		}

		public void RemoveSelf() {
			Scene?.Remove(this);
		}

		public T SceneAs<T>() where T : Scene {
			return Scene as T;
		}

		public bool CollideCheck<T>() where T : Entity {
			return CollideFirst<T>(Position) != null;
		}

		public bool CollideCheck<T>(Vector2 at) where T : Entity {
			return CollideFirst<T>(at) != null;
		}

		public T CollideFirst<T>(Vector2 at) where T : Entity {
			return Scene?.Entities.OfType<T>().FirstOrDefault(other => CollideCheck(other, at));
		}

		public bool CollideCheck(Entity other, Vector2 at) {
			return other != this && other.Collidable && Collider != null && other.Collider != null
				&& Collider.Overlaps(at, other.Collider, other.Position);
		}
	}

	public class Scene {
		public readonly List<Entity> Entities = new List<Entity>();
		public readonly Tracker Tracker;
		public float TimeActive;
		readonly List<Entity> toAdd = new List<Entity>();
		readonly HashSet<Entity> toRemove = new HashSet<Entity>();

		public Scene() {
			Tracker = new Tracker(this);
		}

		public void Add(Entity entity) {
			toAdd.Add(entity);
		}

		public void Remove(Entity entity) {
			toRemove.Add(entity);
		}

		// Queued adds join first (every one gets Added, then every one Awake), then queued removals
		// leave, then every entity updates.
		public virtual void Update() {
			List<Entity> added = toAdd.ToList();
			toAdd.Clear();
			Entities.AddRange(added);
			added.ForEach(entity => entity.Added(this));
			added.ForEach(entity => entity.Awake(this));
			foreach (Entity entity in toRemove.ToList()) {
				Entities.Remove(entity);
				entity.Removed(this);
			}
			toRemove.Clear();
			foreach (Entity entity in Entities.ToList()) {
				entity.Update();
			}
			TimeActive += Engine.DeltaTime;
		}

		public void Render() {
			Entities.ForEach(entity => entity.Render());
		}

		public bool OnInterval(float interval) {
			return (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);
		}
	}

	public class Tracker {
		readonly Scene scene;

		public Tracker(Scene scene) {
			this.scene = scene;
		}

		public T GetEntity<T>() where T : Entity {
			return scene.Entities.OfType<T>().FirstOrDefault();
		}

		/// <summary>
		/// Scans every entity, so any type works here. Monocle's Tracker answers only for types
		/// marked with the Tracked attribute, from lists it keeps for them.
		/// </summary>
		public List<Entity> GetEntities<T>() where T : Entity {
			return scene.Entities.Where(entity => entity is T).ToList();
		}

		public int CountEntities<T>() where T : Entity {
			return scene.Entities.Count(entity => entity is T);
		}
	}
}
