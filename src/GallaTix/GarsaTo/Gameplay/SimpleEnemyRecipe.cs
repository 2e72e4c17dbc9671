/*
 * Holds the values used to build an ordinary enemy from a clone of a template prefab: its name and
 * output folder, art, stats, AI distances and collider shapes. It is a ScriptableObject asset
 * created from the editor menu and has no methods, so whatever reads it decides how each value is
 * applied.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>Settings for authoring an ordinary enemy from a template prefab clone.</summary>
    [CreateAssetMenu(fileName = "SimpleEnemyRecipe", menuName = "CashRPG/Enemies/Simple Enemy Recipe")]
    public class SimpleEnemyRecipe : ScriptableObject
    {
        [Header("Prefab")]
        public GameObject templatePrefab;
        public string enemyName = "NewEnemy";
        public string outputFolder = "Assets/CashRPG/Prefabs/Enemies/Authored";

        [Header("Art")]
        public Sprite sprite;
        public RuntimeAnimatorController animatorController;
        public Color tint = Color.white;
        public Vector3 modelLocalPosition = Vector3.zero;
        public Vector3 modelLocalScale = Vector3.one;
        public bool enableBlobShadow = true;

        [Header("Stats")]
        [Min(1)] public float health = 6f;
        [Min(0)] public float walkSpeed = 1.5f;
        [Min(0)] public float contactDamage = 1f;
        [Min(0)] public float attackDamage = 1f;
        /// <summary>
        /// Defaults to zero, so an enemy gives no money unless a reward is set.
        /// </summary>
        [Min(0)] public int moneyReward;

        [Header("AI")]
        [Min(0)] public float detectionRadius = 3f;
        [Min(0)] public float attackRadius = 1f;
        [Min(0)] public float minimumDistance = 0.5f;
        [Min(0)] public float invincibleTime = 1f;
        /// <summary>
        /// The default has no Z component.
        /// </summary>
        public Vector3 knockbackForce = new Vector3(2f, 2f, 0f);

        [Header("Colliders")]
        public Vector2 hurtboxOffset = new Vector2(0f, 0.25f);
        public Vector2 hurtboxSize = new Vector2(0.9f, 0.55f);
        public Vector2 obstacleColliderOffset = Vector2.zero;
        public Vector2 obstacleColliderSize = new Vector2(0.55f, 0.15f);
    }
}
