/*
 * Snapshots one player's personal slice of GameData and writes it back later. Capture copies
 * health, armor, stamina, resources, stats, gun index, decay timers, the upgrade, gun, item and
 * shop collections and the current spouses into a new instance. Revive can then raise a downed
 * snapshot's health. Restore pushes each value back into a GameData, replaces its spouses and
 * refreshes the friends manager.
 */
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Game.Data;
using Atomicrops.Game.Player.PlayerGun;
using Atomicrops.Game.ShopSystem;
using Atomicrops.Game.Upgrades;
using Atomicrops.Core.Models;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    internal class PersonalState
    {
        private int _health, _maxHealth, _heartPieces, _armor, _armorMax;
        private float _stamina;
        private int _water, _pickaxe, _fuel;
        private int _farmingStat, _fightingStat;
        private int _chargeUpBlast;
        private int _gunIdx;
        private float _healthDecay, _tractorDecay;
        private UpgradesCollection _upgrades;
        private PlayerGunModelCollection _guns;
        private PlayerActionItemCollection _actionItems;
        private OneUseItemCollection _oneUse, _oneUseQueued;
        private ShopModel _weaponShop;
        private int _didPurchaseGunOnDay;
        private DateTrackerCollection _dateTracker;
        /// <summary>
        /// Capture always builds this list, so it is never null from there; an empty list makes
        /// Restore remove every current spouse and add none.
        /// </summary>
        private List<FriendModel> _personalSpouses;

        internal static PersonalState Capture(GameData d)
        {
            var spouses = new List<FriendModel>();
            // A missing Friends object or a null spouse list both leave the list empty, so the
            // snapshot records no spouses.
            if (d.Friends != null)
            {
                var list = d.Friends.GetSpouses();
                if (list != null) spouses.AddRange(list);
            }
            return new PersonalState
            {
                _health = d.PlayerHealth.Get(),
                _maxHealth = d.PlayerMaxHealth.Get(),
                _heartPieces = d.PlayerHeartPieces.Get(),
                _armor = d.PlayerHealthRegenArmor.Get(),
                _armorMax = d.PlayerHealthRegenArmorMax.Get(),
                _stamina = d.PlayerStamina.Get(),
                _water = d.Water.Get(),
                _pickaxe = d.Pickaxe.Get(),
                _fuel = d.Fuel.Get(),
                _farmingStat = d.FarmingStat.Get(),
                _fightingStat = d.FightingStat.Get(),
                _chargeUpBlast = d.ChargeUpBlastCharges,
                _gunIdx = d.CurrentGunIdx.Get(),
                _healthDecay = d.HealthDecayTimer,
                _tractorDecay = d.TractorChargeHealthDecayTimer,
                _upgrades = d.Upgrades,
                _guns = d.Guns,
                _actionItems = d.ActionItems,
                _oneUse = d.OneUseItems,
                _oneUseQueued = d.OneUseItemsQueued,
                _weaponShop = d.WeaponShop,
                _didPurchaseGunOnDay = d.DidPurchaseGunOnDay,
                _dateTracker = d.DateTracker,
                _personalSpouses = spouses
            };
        }

        internal void Revive()
        {
            // Only a downed snapshot (health 0 or below) changes: integer half of max health,
            // floored at 1, so max 7 gives 3 and max 1 gives 0, which becomes 1.
            if (_health <= 0) _health = Mathf.Max(1, _maxHealth / 2);
        }

        /// <summary>
        /// Writes through the ref, so a null GameData field gets a new model holding the value,
        /// while an existing model is kept and only its value is set.
        /// </summary>
        private static void SetModel(ref IntModel model, int val)
        {
            if (model == null) model = new IntModel(val);
            else model.Set(val);
        }

        private static void SetModel(ref FloatModel model, float val)
        {
            if (model == null) model = new FloatModel(val);
            else model.Set(val);
        }

        /// <summary>
        /// Scalar values are written unconditionally, zero included; each collection is assigned
        /// only when the snapshot holds a non-null one, so a null keeps what GameData already has.
        /// </summary>
        internal void Restore(GameData d)
        {
            SetModel(ref d.PlayerHealth, _health);
            SetModel(ref d.PlayerMaxHealth, _maxHealth);
            SetModel(ref d.PlayerHeartPieces, _heartPieces);
            SetModel(ref d.PlayerHealthRegenArmor, _armor);
            SetModel(ref d.PlayerHealthRegenArmorMax, _armorMax);
            SetModel(ref d.PlayerStamina, _stamina);
            SetModel(ref d.Water, _water);
            SetModel(ref d.Pickaxe, _pickaxe);
            SetModel(ref d.Fuel, _fuel);
            SetModel(ref d.FarmingStat, _farmingStat);
            SetModel(ref d.FightingStat, _fightingStat);
            d.ChargeUpBlastCharges = _chargeUpBlast;
            SetModel(ref d.CurrentGunIdx, _gunIdx);
            d.HealthDecayTimer = _healthDecay;
            d.TractorChargeHealthDecayTimer = _tractorDecay;
            if (_upgrades != null) d.Upgrades = _upgrades;
            if (_guns != null) d.Guns = _guns;
            if (_actionItems != null) d.ActionItems = _actionItems;
            if (_oneUse != null) d.OneUseItems = _oneUse;
            if (_oneUseQueued != null) d.OneUseItemsQueued = _oneUseQueued;
            if (_weaponShop != null) d.WeaponShop = _weaponShop;
            d.DidPurchaseGunOnDay = _didPurchaseGunOnDay;
            if (_dateTracker != null) d.DateTracker = _dateTracker;
            if (d.Friends != null)
            {
                // Current spouses are removed before the saved ones are added, so the earlier
                // spouses are replaced rather than merged; ToList enumerates a separate copy,
                // since removing while enumerating the live sequence could change it mid-loop.
                var cur = d.Friends.GetSpouses();
                if (cur != null)
                    foreach (var f in cur.ToList()) d.Friends.Remove(f);
                if (_personalSpouses != null)
                    foreach (var f in _personalSpouses) d.Friends.Add(f);
                // The null-conditional skips the refresh when no FriendsManager instance is
                // available.
                SharedLib.SingletonSceneScopeAutoLoad<FriendsManager>.I?.Refresh();
            }
        }
    }
}
