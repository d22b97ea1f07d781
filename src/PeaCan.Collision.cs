using System;

namespace Celeste.Mod.Fendevo.Entities {
	partial class PeaCan {

		public void OnCollideH(CollisionData data) {
			// The can settles the king: an unsafe can kills it, a safe one appeases it.
			if (data.Hit is PeaKing king) {
				if (safe) king.Appease(); else king.Kill();
			}
			if (Math.Abs(Speed.X) > 100f) {
				ImpactParticles(data.Direction);
			}
			// Bounces back off the wall at 40% of its speed.
			Speed.X *= -0.4f;
		}

		public void OnCollideV(CollisionData data) {
			if (data.Hit is PeaKing king && data.Direction.Y > 0f) {
				if (safe) king.Appease(); else king.Kill();
			}
			bool hard = Math.Abs(Speed.Y) > 160f;
			if (hard) {
				// The hit sound plays at most once per cooldown.
				if (hardVerticalHitSoundCooldown <= 0f) {
					Audio.Play("event:/game/general/thing_impact", Position);
					hardVerticalHitSoundCooldown = 0.5f;
				}
				ImpactParticles(data.Direction);
			}
			// A hard fall bounces up at half speed; any other vertical hit stops the can.
			Speed.Y = hard && data.Direction.Y > 0f ? Speed.Y * -0.5f : 0f;
		}
	}
}
