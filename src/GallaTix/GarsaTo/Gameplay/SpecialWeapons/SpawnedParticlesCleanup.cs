/*
 * Destroys a spawned effect object once its lifetime has passed. Schedule attaches a new instance
 * of this component to the object and stores the stop time. Update then checks each frame and,
 * once that time has passed, can stop and clear every particle system beneath the object before
 * destroying it.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    internal class SpawnedParticlesCleanup : MonoBehaviour
    {
        private float _stopTime;
        private bool _stopBeforeDestroy;

        public static void Schedule(GameObject instance, float lifetime, bool stopBeforeDestroy)
        {
            if (instance == null)
            {
                return;
            }

            SpawnedParticlesCleanup cleanup = instance.AddComponent<SpawnedParticlesCleanup>();
            // Lifetime is floored at 0.01 s, so a zero or negative value still gives a stop time
            // just after now.
            cleanup._stopTime = Time.time + Mathf.Max(0.01f, lifetime);
            cleanup._stopBeforeDestroy = stopBeforeDestroy;
        }

        private void Update()
        {
            if (Time.time < _stopTime)
            {
                return;
            }

            if (_stopBeforeDestroy)
            {
                ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>(true);

                for (int i = 0; i < particleSystems.Length; i++)
                {
                    if (particleSystems[i] != null)
                    {
                        particleSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }

            Destroy(gameObject);
        }
    }
}
