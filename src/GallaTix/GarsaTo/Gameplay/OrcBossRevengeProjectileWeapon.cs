/*
 * Fires the Orc boss's projectiles only when the owner's OrcBossRevengeCombat grants a volley, and
 * turns each spawned projectile by that volley's angle about the Z axis. WeaponUse finds the
 * combat component on first use and stores the consumed angle in _volleyAngle, which
 * SpawnProjectile then reads. Because of that, SpawnProjectile relies on a volley having been
 * consumed first. Each pooled projectile's first direction is kept in a dictionary that
 * ClearProjectiles uses on disable to deactivate the projectiles and restore those directions.
 */
using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>Adds Revenge Mode's volleys to the Orc boss's ordinary projectile.</summary>
    public sealed class OrcBossRevengeProjectileWeapon : ProjectileWeapon
    {
        /// <summary>
        /// Keyed by pooled instance, so a reused projectile that the spawner cannot re-aim is
        /// rotated from its first recorded direction, never from an already rotated one.
        /// </summary>
        readonly Dictionary<Projectile, Vector3> _originalDirections = new Dictionary<Projectile, Vector3>();
        OrcBossRevengeCombat _combat;
        float _volleyAngle;

        public override void WeaponUse()
        {
            if (_combat == null && Owner != null) _combat = Owner.GetComponent<OrcBossRevengeCombat>();
            // With no combat component, or no volley left to consume, the weapon fires nothing at
            // all.
            if (_combat == null || !_combat.TryConsumeVolley(out _volleyAngle)) return;
            base.WeaponUse();
        }

        public override GameObject SpawnProjectile(Vector3 position, int index, int count,
                                                   bool triggerObjectActivation = true)
        {
            var projectile = base.SpawnProjectile(position, index, count, false);
            if (projectile == null) return null;

            var spawned = projectile.GetComponent<Projectile>();
            if (spawned != null)
            {
                var baseDirection = spawned.Direction;
                // A reused projectile that the spawner cannot re-aim still holds the direction
                // rotated for the last volley, so its recorded first direction is rotated instead.
                if (!_originalDirections.TryGetValue(spawned, out var firstDirection))
                {
                    _originalDirections.Add(spawned, baseDirection);
                }
                else if (!spawned.DirectionCanBeChangedBySpawner) baseDirection = firstDirection;
                // For example, a 90 degree volley turns (1,0,0) into (0,1,0), and Atan2 gives a
                // matching 90 degree sprite rotation.
                var direction = Quaternion.Euler(0, 0, _volleyAngle) * baseDirection;
                var canSpawnerChange = spawned.DirectionCanBeChangedBySpawner;
                // The flag is forced on around SetDirection and then put back, so the projectile
                // keeps its own setting.
                spawned.DirectionCanBeChangedBySpawner = true;
                spawned.SetDirection(direction,
                    Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg), true);
                spawned.DirectionCanBeChangedBySpawner = canSpawnerChange;
            }

            if (triggerObjectActivation) projectile.GetComponent<MMPoolableObject>()?.TriggerOnSpawnComplete();
            return projectile;
        }

        /// <summary>Disables tracked projectiles and restores their original directions.</summary>
        public void ClearProjectiles()
        {
            // Entries are never removed, so every projectile ever spawned is visited, and
            // destroyed ones compare equal to null.
            foreach (var pooled in _originalDirections)
            {
                if (pooled.Key == null) continue;
                pooled.Key.gameObject.SetActive(false);
                pooled.Key.Direction = pooled.Value;
            }
        }

        protected override void OnDisable()
        {
            ClearProjectiles();
            base.OnDisable();
        }
    }
}
