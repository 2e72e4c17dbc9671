/*
 * Stores an Inspector-edited list of lesson definitions as a ScriptableObject asset and exposes it
 * only as a read-only list, alongside a constant path string for the asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    [CreateAssetMenu(fileName = "FinancialLessonCatalog", menuName = "GarsaTo/Financial Lessons/Catalog")]
    public sealed class FinancialLessonCatalog : ScriptableObject
    {
        public const string DefaultResourcePath = "FinancialLessons/FinancialLessonCatalog";

        [SerializeField] private List<FinancialLessonDefinition> lessons = new List<FinancialLessonDefinition>();

        public IReadOnlyList<FinancialLessonDefinition> Lessons => lessons;
    }
}
