// Game stand-in (combat): the player's anchors, hitbox and the damage the world deals it.
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.ModelViewAgent2;
using UnityEngine;

namespace Atomicrops.Game.Player
{
    public partial class PlayerComp
    {
        public DamageSourceType LastDamageSource;

        public BodyPartAnchors Anchors => GetComponent<BodyPartAnchors>();

        public DamageReceiver DamageReciever
        {
            get
            {
                foreach (var r in GetComponentsInChildren<DamageReceiver>(true))
                    if (r.IsPlayer) return r;
                return null;
            }
        }

        // A hit from the world: the source is kept, the health goes down as any hit's does.
        public void DealDamage(int amount, bool ignoreInvincibility, DamageSourceType source, bool silent)
        {
            LastDamageSource = source;
            if (ignoreInvincibility && IsInvincible() && !IsDead())
            {
                var hp = Atomicrops.Game.Data.GameData.I.PlayerHealth;
                hp.Set(Mathf.Max(0, hp.Get() - amount));
                if (hp.Get() <= 0) Die();
                return;
            }
            TakeDamage(amount);
        }
    }
}
