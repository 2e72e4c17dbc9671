/*
 * Spawns a batch of elements under a parent transform, one at a time, and counts deaths of those
 * that carry Health. CreateElements destroys the parent's current children and starts a coroutine
 * that instantiates one element, then waits timeCreating seconds, until the batch count is
 * reached. Each tracked element's OnDeath raises a destroyed counter, which ElementsDestroyed
 * compares against the tracked count. CreateElements does not zero those counters;
 * RestartElementDestroyed does. _isCreating blocks overlapping batches.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class CharacterCreateElements : CharacterAbility
{
      [Header("CreateAreaCollider")]
      [SerializeField] protected Transform areaCreateCollider;
      [Header("Settings")] 
      [SerializeField] protected float timeCreating;
      [SerializeField] protected float creationRadius;
      [SerializeField] protected int maxCreationElement;
      [SerializeField] protected Transform elementToCreate;
      [SerializeField] protected CreatingKindType positionType;
      [SerializeField] protected Color gizmosColor;

      protected List<Health> _elementsCreated;
      /// <summary>
      /// Number of OnDeath events received, kept within 0.._elementCounts.
      /// </summary>
      protected int _destroyedCounted;
      /// <summary>
      /// Number of tracked Health elements, refreshed after each spawn. Spawned objects without
      /// Health are not counted.
      /// </summary>
      protected int _elementCounts;
      protected bool _isCreating;

      public List<Health> ElementsCreated => GetElementsCreated();

      public virtual void SetMaxCreationElement(int countCreation)
      {
          maxCreationElement = countCreation;
      }

      public virtual void SetElementToSpawn(Transform elementToSpawn)
      {
          elementToCreate = elementToSpawn;
      }

      public virtual void SetElementParent(Transform elementParent)
      {
          areaCreateCollider = elementParent;
      }

      public virtual void SetTimeElementSpawn(float timeCreating)
      {
          this.timeCreating = timeCreating;
      }

      public virtual void CreateElements()
      {
          // A request made while a batch is still running is dropped, not queued.
          if (_isCreating) return;
          if(_elementsCreated is null) _elementsCreated = new List<Health>();
          _elementsCreated.Clear();
          _isCreating = true;
          // Destroy is deferred to the end of the frame, so the old children still exist while
          // this frame's code runs.
          ClearElementParent();
          StartCoroutine(SubCreatingElement());
      }

      public virtual void CharacterRespawned()
      {
          ClearElementParent();
      }

      protected override void OnDisable()
      {
          base.OnDisable();
          // Clearing the flag lets CreateElements start a new batch after the component is enabled
          // again.
          _isCreating = false;
      }

      protected virtual void ClearElementParent()
      {
          foreach (Transform child in areaCreateCollider)
          {
              Destroy(child.gameObject);
          }
      }

      protected virtual IEnumerator SubCreatingElement()
      {
          // The count is copied at the start. A later SetMaxCreationElement does not change how
          // many iterations this batch runs.
          int elementsToCreate = maxCreationElement;
          int countCreating = 0;
          while (countCreating<elementsToCreate)
          {
              // CreateElement always returns true, so each iteration ends the wait after a single
              // attempt.
              yield return new WaitUntil(()=>CreateElement(countCreating));
              _elementCounts = _elementsCreated.Count;
              yield return new WaitForSeconds(timeCreating);
              countCreating++;
          }
          _isCreating = false;
      }

      protected virtual bool CreateElement(int elementReference)
      {
            bool result = true;
            // This only skips when the max was lowered mid-batch. With 5 copied and the max set to
            // 2, indices 3 and 4 spawn nothing but still wait timeCreating.
            if(MaxElementsCreated(elementReference)) return result;
            Vector3 position = Vector3.zero;
            Transform elementCreated = Instantiate(elementToCreate, areaCreateCollider);
            AddToList(elementCreated);
            switch (positionType)
            {
                case CreatingKindType.Random:
                    // The z is overwritten below, so the points land within creationRadius of the
                    // parent in x and y.
                    position = areaCreateCollider.transform.position + Random.insideUnitSphere * creationRadius;
                    break;
                case CreatingKindType.SinglePoint:
                    position = areaCreateCollider.transform.position;
                    break;
            }

            // The parent's z is forced so elements share its depth.
            elementCreated.position = new Vector3(position.x, position.y, areaCreateCollider.position.z);
            PlayAbilityStartFeedbacks();
            return result;
      }

      protected virtual void AddToList(Transform elementCreated)
      {
          // Objects without Health are never tracked and never count toward ElementsDestroyed.
          if (elementCreated.TryGetComponent(out Health health))
          {
              health.OnDeath += ElementDestroyed;
              _elementsCreated.Add(health);
          }
      }
      
      protected virtual void ElementDestroyed()
      {
          _destroyedCounted ++;
          // For example, with 3 tracked and 4 deaths reported, the counter stays at 3.
          _destroyedCounted = Mathf.Clamp(_destroyedCounted, 0, _elementCounts);
      }

      protected virtual bool MaxElementsCreated(int elementCount)
      {
          // The comparison is strictly greater, so an index equal to the max still spawns.
          return elementCount > maxCreationElement;
      }

      protected virtual List<Health> GetElementsCreated()
      {
          if(_elementsCreated is null) _elementsCreated = new List<Health>();
          return _elementsCreated;
      }

      public virtual void RestartElementDestroyed()
      {
          _destroyedCounted = 0;
          _elementCounts = 0;
      }

      public virtual bool ElementsDestroyed()
      {
          // With both counters at zero, before any spawn or after a restart, this returns true.
          return _destroyedCounted >= _elementCounts;
      }

      protected virtual void OnDrawGizmos()
      {
          Gizmos.color = gizmosColor;
          if (areaCreateCollider != null)
          {
              // Shows the spawn radius around the parent in the editor.
              Gizmos.DrawSphere(areaCreateCollider.position, creationRadius);
          }
      }
}
