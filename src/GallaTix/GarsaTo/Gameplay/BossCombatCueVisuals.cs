/*
 * A boss weapon that fires ordinary volleys until the attached combat presentation reports
 * overheating; while overheated, every Nth volley becomes a telegraphed aimed shot instead. The
 * aimed shot locks the living player's position, shows a ring there and a line from the spawn
 * point for a warning period, then takes a projectile from a separate pool and fires it at the
 * locked spot. The static helper builds and shapes the cue renderers, which are created once and
 * reused. Starting a new aim, turning the weapon off or disabling it stops the running coroutine
 * and hides the cues.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GallaTix.GarsaTo.Audio;
using UnityEngine.Rendering;

namespace GallaTix.GarsaTo.Gameplay
{
    internal static class BossCombatCueVisuals
    {
        /// <summary>
        /// Returns a hidden orange line whose sorting order is five above the given group's, or 5
        /// on the default layer when the group is null, so the cue draws over the owner's sprites.
        /// </summary>
        public static LineRenderer CreateLine(string name, Transform parent, Material material, SortingGroup sorting)
        {
            var line = new GameObject(name);
            line.transform.SetParent(parent, false);
            var renderer = line.AddComponent<LineRenderer>();
            renderer.sharedMaterial = material;
            renderer.widthMultiplier = 0.045f;
            renderer.numCapVertices = 2;
            renderer.sortingLayerID = sorting != null ? sorting.sortingLayerID : 0;
            renderer.sortingOrder = sorting != null ? sorting.sortingOrder + 5 : 5;
            Color warning = new Color(1f, 0.45f, 0.05f, 0.9f);
            renderer.startColor = renderer.endColor = warning;
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>
        /// Places 24 evenly spaced points on a circle in the XY plane, and loop joins the last
        /// point back to the first; for example, i = 6 gives t = π/2, a point one radius above the
        /// center.
        /// </summary>
        public static void SetRing(LineRenderer line, Vector3 center, float radius)
        {
            line.loop = true;
            line.positionCount = 24;
            for (int i = 0; i < 24; i++)
            {
                float t = i * Mathf.PI * 2f / 24f;
                line.SetPosition(i, center + new Vector3(Mathf.Cos(t), Mathf.Sin(t), 0f) * radius);
            }
        }
    }

    public sealed class FirstBossProjectileWeapon : MoreMountains.TopDownEngine.ProjectileWeapon
    {
        [SerializeField] private MoreMountains.Tools.MMSimpleObjectPooler aimedShotPool;
        /// <summary>
        /// Min(2) here, together with the Mathf.Max below, keeps the modulo from matching every
        /// volley or dividing by zero.
        /// </summary>
        [SerializeField, Min(2)] private int aimedShotEveryVolleys = 3;
        [SerializeField, Min(0.1f)] private float aimWarningDuration = 0.6f;
        [SerializeField] private Material cueMaterial;
        [SerializeField] private AudioClip warningSfx;
        private FirstBossCombatPresentation _combat;
        private Coroutine _aimRoutine;
        private LineRenderer _targetRing;
        private LineRenderer _aimLine;
        /// <summary>
        /// Counts volleys fired since overheating began; it is reset when the boss is not
        /// overheated and on disable.
        /// </summary>
        private int _overheatedVolleys;

        public override void WeaponUse()
        {
            // The presentation component is looked up lazily from the owner; while it is missing
            // or forbids firing, the weapon does nothing.
            if (_combat == null && Owner != null) _combat = Owner.GetComponent<FirstBossCombatPresentation>();
            if (_combat == null || !_combat.CanFire) return;

            if (!_combat.IsOverheated)
            {
                _overheatedVolleys = 0;
                base.WeaponUse();
                return;
            }

            _overheatedVolleys++;
            var player = GetLivingPlayer();
            // With the default of 3, overheated volleys 3, 6, 9 and so on become aimed shots;
            // every other volley fires normally, as do all volleys when there is no living player
            // or no pool.
            bool aimedShot = player != null && aimedShotPool != null
                             && _overheatedVolleys % Mathf.Max(2, aimedShotEveryVolleys) == 0;
            if (!aimedShot)
            {
                base.WeaponUse();
                return;
            }

            // Stops any earlier aim, so only one warning coroutine and one set of cues is ever
            // active.
            CancelAim();
            // The position is captured here, so the shot goes where the player stood at lock time
            // and not where they move during the warning.
            _aimRoutine = StartCoroutine(AimedShot(player, player.transform.position));
        }

        /// <summary>
        /// Returns the first active player whose health is above zero, or null when there is no
        /// level manager or no player qualifies.
        /// </summary>
        private static MoreMountains.TopDownEngine.Character GetLivingPlayer()
        {
            if (!MoreMountains.Tools.MMSingleton<MoreMountains.TopDownEngine.LevelManager>.HasInstance
                || MoreMountains.TopDownEngine.LevelManager.Instance.Players == null) return null;
            foreach (var player in MoreMountains.TopDownEngine.LevelManager.Instance.Players)
            {
                if (player != null && player.gameObject.activeInHierarchy && player.CharacterHealth != null
                    && player.CharacterHealth.CurrentHealth > 0f) return player;
            }
            return null;
        }

        private System.Collections.IEnumerator AimedShot(
            MoreMountains.TopDownEngine.Character player, Vector3 lockedPosition)
        {
            EnsureCues();
            BossCombatCueVisuals.SetRing(_targetRing, lockedPosition, 0.45f);
            _targetRing.enabled = _aimLine.enabled = true;
            GameplaySfx.PlayAt(warningSfx, transform.position, 0.4f);
            float elapsed = 0f;
            // Each frame the aim line is redrawn from the current spawn position to the locked
            // point; if the boss can no longer fire or the player dies or is deactivated, the cues
            // hide and no shot follows.
            while (elapsed < aimWarningDuration)
            {
                if (!CanFinishShot(player)) { HideAim(); _aimRoutine = null; yield break; }
                DetermineSpawnPosition();
                _aimLine.SetPosition(0, SpawnPosition);
                _aimLine.SetPosition(1, lockedPosition);
                elapsed += Time.deltaTime;
                yield return null;
            }
            HideAim();
            _aimRoutine = null;
            // Checked again after the wait, because the state may have changed during the last
            // frame.
            if (!CanFinishShot(player)) yield break;

            DetermineSpawnPosition();
            var pooled = aimedShotPool.GetPooledGameObject();
            if (pooled == null) yield break;
            var projectile = pooled.GetComponent<MoreMountains.TopDownEngine.Projectile>();
            if (projectile == null) yield break;
            pooled.transform.position = SpawnPosition;
            projectile.SetWeapon(this);
            projectile.SetOwner(Owner.gameObject);
            pooled.SetActive(true);
            // The direction is flattened to the XY plane; when the spawn point and the target
            // nearly coincide, it falls back to straight down rather than normalizing a near-zero
            // vector.
            Vector3 dir = lockedPosition - SpawnPosition;
            dir.z = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.down;
            projectile.DirectionCanBeChangedBySpawner = true;
            projectile.SetDirection(dir, Quaternion.identity, true);
            pooled.GetComponent<MoreMountains.Tools.MMPoolableObject>()?.TriggerOnSpawnComplete();
            TriggerWeaponUsedFeedback();
        }

        private bool CanFinishShot(MoreMountains.TopDownEngine.Character player)
        {
            return _combat != null && _combat.CanFire && player != null && player.gameObject.activeInHierarchy
                && player.CharacterHealth != null && player.CharacterHealth.CurrentHealth > 0f;
        }

        private void EnsureCues()
        {
            // Both cues are parented to the weapon but use world-space points, so the ring stays
            // on the locked spot while the boss moves.
            if (_targetRing != null) return;
            var sorting = Owner != null ? Owner.GetComponent<SortingGroup>() : null;
            _targetRing = BossCombatCueVisuals.CreateLine("Locked target", transform, cueMaterial, sorting);
            _aimLine = BossCombatCueVisuals.CreateLine("Aimed shot warning", transform, cueMaterial, sorting);
            _targetRing.useWorldSpace = _aimLine.useWorldSpace = true;
            _aimLine.positionCount = 2;
            _aimLine.widthMultiplier = 0.025f;
        }

        private void HideAim()
        {
            if (_targetRing != null) _targetRing.enabled = false;
            if (_aimLine != null) _aimLine.enabled = false;
        }

        private void CancelAim()
        {
            if (_aimRoutine != null) StopCoroutine(_aimRoutine);
            _aimRoutine = null;
            HideAim();
        }

        public override void TurnWeaponOff()
        {
            CancelAim();
            base.TurnWeaponOff();
        }

        /// <summary>
        /// Resetting the count here means a re-enabled weapon starts a fresh overheat cycle.
        /// </summary>
        protected override void OnDisable()
        {
            CancelAim();
            _overheatedVolleys = 0;
            base.OnDisable();
        }
    }
}
