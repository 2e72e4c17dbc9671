// Stand-in for MoreMountains Tools: a path of points relative to its object, walked point after point by an enumerator.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Tools
{
    [Serializable]
    public class MMPathMovementElement
    {
        public Vector3 PathElementPosition;
    }

    public class MMPath : MonoBehaviour
    {
        public enum CycleOptions { BackAndForth, Loop, OnlyOnce }
        public enum MovementDirection { Ascending, Descending }

        public CycleOptions CycleOption;
        public MovementDirection LoopInitialMovementDirection = MovementDirection.Ascending;
        public List<MMPathMovementElement> PathElements;
        public MMPath ReferenceMMPath;
        public bool AbsoluteReferencePath = false;
        public bool CanMove { get; set; }

        protected IEnumerator<Vector3> _currentPoint;
        protected int _direction = 1;
        protected Vector3 _initialPosition;
        protected Vector3 _originalTransformPosition;
        protected bool _originalTransformPositionStatus = false;
        protected bool _active = false;
        protected int _currentIndex;
        protected bool _endReached = false;
        protected Vector3 _previousPoint = Vector3.zero;

        public int Direction => _direction;

        protected virtual void Start() { Initialization(); }

        public virtual void Initialization()
        {
            _active = true;
            _endReached = false;
            CanMove = true;
            if (ReferenceMMPath != null && ReferenceMMPath.PathElements != null && ReferenceMMPath.PathElements.Count > 0)
            {
                if (AbsoluteReferencePath) transform.position = ReferenceMMPath.transform.position;
                PathElements = ReferenceMMPath.PathElements;
            }
            if (PathElements == null || PathElements.Count < 1) return;
            _direction = LoopInitialMovementDirection == MovementDirection.Ascending ? 1 : -1;
            _initialPosition = transform.position;
            _currentPoint = GetPathEnumerator();
            _previousPoint = _currentPoint.Current;
            _currentPoint.MoveNext();
            if (!_originalTransformPositionStatus) { _originalTransformPositionStatus = true; _originalTransformPosition = transform.position; }
        }

        public virtual IEnumerator<Vector3> GetPathEnumerator()
        {
            if (PathElements == null || PathElements.Count < 1) yield break;
            int index = 0;
            while (true)
            {
                _currentIndex = index;
                yield return PathElements[index].PathElementPosition;
                if (PathElements.Count <= 1) continue;
                if (CycleOption == CycleOptions.Loop)
                {
                    index += _direction;
                    if (index < 0) index = PathElements.Count - 1;
                    else if (index > PathElements.Count - 1) index = 0;
                }
                else
                {
                    if (index <= 0) _direction = 1;
                    else if (index >= PathElements.Count - 1)
                    {
                        if (CycleOption == CycleOptions.OnlyOnce) { _direction = 0; _endReached = true; }
                        else _direction = -1;
                    }
                    index += _direction;
                }
            }
        }
    }
}
