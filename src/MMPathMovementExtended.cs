/*
 * Follows an MMPath with an optional mode that starts from the object's current position, and
 * raises ActivateDecision at lap boundaries so decisions can count them. Initialization takes a
 * reference path's elements if one is set. In that mode it also shifts the object by the first
 * element's offset and rebases every element so the first sits at zero. It then primes the point
 * enumerator. The enumerator yields element positions and signals when Loop returns to index 0,
 * when BackAndForth reaches the last element, and when OnlyOnce reaches the end.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MoreMountains.Tools;

public class MMPathMovementExtended : MMPath, IAIDecisionMaker
{
    [Header("InitialPosition")]
    [Tooltip("Select if agent goes to path position or stays in his initial position")]
    public bool initialPositionSet = false;
    /// <inheritdoc/>
    public override void Initialization()
    {
        _active = true;
        _endReached = false;
        CanMove = true;

      
        if (ReferenceMMPath != null && ReferenceMMPath.PathElements != null && ReferenceMMPath.PathElements.Count > 0)
        {          
            if (AbsoluteReferencePath)
            {
                transform.position = ReferenceMMPath.transform.position;
            }
            // The list is assigned, not copied, so both paths share the same list object.
            PathElements = ReferenceMMPath.PathElements;
        }
        if ((PathElements == null) || (PathElements.Count < 1))
        {
            return;
        }
        
        // For example, with the object at (10,0,0) and a first element at (2,0,0), the object
        // moves to (12,0,0) and every element shifts by (-2,0,0), leaving the first at zero.
        if (PathElements[0].PathElementPosition != Vector3.zero)
        {
            Vector3 distanceFromPathToPosition = PathElements[0].PathElementPosition;

            //setting position of first pathelement equal to position of object
            if (initialPositionSet)
            {
                transform.position += distanceFromPathToPosition;
                foreach (MMPathMovementElement t in PathElements)
                {
                    t.PathElementPosition -= distanceFromPathToPosition;
                }
            }
        }
       
        if (LoopInitialMovementDirection == MovementDirection.Ascending) { _direction = 1; }
        else { _direction = -1; }

        _initialPosition = this.transform.position;
        _currentPoint = GetPathEnumerator();
        // Before the first MoveNext, Current still holds Vector3.zero. MoveNext then yields
        // element 0.
        _previousPoint = _currentPoint.Current;
        _currentPoint.MoveNext();

        // The origin is recorded only on the first Initialization, and later re-initialisations
        // reuse it.
        if (!_originalTransformPositionStatus)
        {
            _originalTransformPositionStatus = true;
            _originalTransformPosition = this.transform.position;
        }

        if (initialPositionSet)
        {
            // After rebasing, the current point is element 0 at zero, so the object keeps its
            // recorded origin.
            this.transform.position = _originalTransformPosition + _currentPoint.Current;
        }
        
    }
    /// <summary>
    /// An iterator used to go through the path points
    /// </summary>
    public override IEnumerator<Vector3> GetPathEnumerator()
    {
        if ((PathElements == null) || (PathElements.Count < 1))
        {
            yield break;
        }
        int index = 0;
        _currentIndex = index;
        while (true)
        {
            _currentIndex = index;
            yield return PathElements[index].PathElementPosition;

            // With a single element, the same point is yielded forever and no signal is raised.
            if (PathElements.Count > 1)
            {
                if (CycleOption == CycleOptions.Loop)
                {
                    index += _direction;
                    // Loop raises the lap signal when it heads back to the first element, in
                    // either direction.
                    if (index < 0)
                        index = PathElements.Count - 1;
                    else if (index > PathElements.Count - 1)
                    {
                        // With 3 ascending elements, the index goes 0, 1, 2, then wraps from 3 to
                        // 0 and signals. Descending, it wraps from 0 to 2 silently.
                        index = 0;
                        ActivateDecisionMethod();
                    }
                    else if (index == 0)
                        ActivateDecisionMethod();

                }
                if (CycleOption == CycleOptions.BackAndForth)
                {
                    // With 3 elements the sequence is 0, 1, 2 (signal), 1, 0, 1, 2 (signal), so
                    // there is one signal per round trip.
                    if (index <= 0)
                        _direction = 1;
                    else if (index >= PathElements.Count - 1)
                    {
                        _direction = -1;
                        ActivateDecisionMethod();

                    }
                    index += _direction;
                }

                if (CycleOption == CycleOptions.OnlyOnce)
                {
                    if (index <= 0)
                        _direction = 1;
                    else if (index >= PathElements.Count - 1)
                    {
                        // A direction of 0 keeps the index on the last element. Every later pull
                        // therefore yields that point again, sets _endReached and signals again.
                        _direction = 0;
                        _endReached = true;
                        ActivateDecisionMethod();
                    }
                    index += _direction;
                }
            }
        }
    }
    
    public System.Action ActivateDecision { get; set; }

    public void ActivateDecisionMethod()
    {
        // With no subscribers nothing is invoked.
        ActivateDecision?.Invoke();
    }
}
