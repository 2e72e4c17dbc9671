/*
 * One clickable cell of a connection puzzle board. It has four connector flags, and the
 * neighbouring cells in _aroundCells use the same side indices 0 to 3. When the cell is active, a
 * click turns the overlay by rotationAngle with an animation, shifts the connectors by one slot
 * and then raises PieceRotated. Check spreads a connection through the board depth first:
 * CheckAroundCells matches each side against the opposite side of its neighbour, and every
 * connected neighbour not yet checked is marked, lit up and checked in turn. Callers must call
 * SetConnectors and Initialize before any rotation, and AddAroundCells before Check.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class BoardPieceHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Raised after each rotation animation snaps into place, including the turns made by
    /// SetInitialRotations.
    /// </summary>
    public Action<BoardPieceHandler> PieceRotated;
    [Header("Dependencies")]
    [SerializeField] Image pieceOverlayImage;
    [SerializeField] Image pieceConnectionImage;
    [SerializeField] Image selectedPieceImage;
    [SerializeField] TextMeshProUGUI pieceKindText;

    /// <summary>
    /// Indexed by side 0 to 3 to match the connector indices. A null entry means there is no
    /// neighbour on that side, and that side is skipped.
    /// </summary>
    List<BoardPieceHandler> _aroundCells;
    List<BoardPieceHandler> _connectedAroundCells;
    /// <summary>
    /// Set by the neighbour that last recorded this piece as connected to it, and reset to null
    /// when that link is removed.
    /// </summary>
    BoardPieceHandler _pieceActivator;
    BoardPieceConnectorRotation _connectionRotator;
    BoolToIntConverter _boolConverter;

    Sprite _overlaySprite;
    Sprite _connectedSprite;
    Sprite _selectedSprite;
    Sprite _connectionSprite;


    PiecesPuzzleKind _pieceKind;

    float _initialAngle;
    float _rotationAngle;
    float _rotationSpeed;
    float _rotationLimit;
    /// <summary>
    /// Holds a number of turns, not an angle. Initialize truncates data.initialAngle to an int, so
    /// 2.7 gives two turns.
    /// </summary>
    int _initialRotationCounts;
    int _connections;
    int _cellValue;
    int _cellID;
    /// <summary>
    /// One flag per connector side, written by CheckAroundCells. SetConnectors resets all of them
    /// to false.
    /// </summary>
    bool[] _localConnected;

    bool _isRotating;
    bool _isActive;
    bool _hasConnection;
    bool _isChecked;

    public List<BoardPieceHandler> AroundCells => _aroundCells;
    public List<BoardPieceHandler> ConnectedAroundCells => _connectedAroundCells;
    public BoardPieceHandler PieceActivator => _pieceActivator;
    public int CellID => _cellID;
    public bool[] Connectors => _connectionRotator.PieceConnectors;
    public bool[] LocalConnected => _localConnected;
    public bool HasConnection => _hasConnection;
    public bool IsChecked => _isChecked;



    public void Initialize(BoardPieceData data)
    {
        _overlaySprite = data.overlaySprite;
        _connectedSprite = data.connectedSprite;
        _selectedSprite = data.selectedSprite;
        _connectionSprite = data.connectionSprite;
        _initialRotationCounts = (int)data.initialAngle;
        // The starting angle is read from the transform as it is now, so SetRotation below keeps
        // the current angle instead of applying one from data.
        _initialAngle = pieceOverlayImage.transform.eulerAngles.z;
        _rotationAngle = data.rotationAngle;
        _rotationSpeed = data.rotationSpeed;
        _rotationLimit = data.rotationLimit;

        _pieceKind = data.piecePieceKind;
        _isRotating = false;
        pieceConnectionImage.sprite = _connectionSprite;
        selectedPieceImage.sprite = _selectedSprite;
        pieceKindText.text = _pieceKind.ToString();

        // Each piece starts visually unconnected and unselected, whatever state it had before.
        ConnectionMade(false);
        SetPieceSprite(_overlaySprite);
        PieceSelected(false);
        SetRotation(_initialAngle);

        _boolConverter = new BoolToIntConverter(2);

        // A new list is made on every Initialize, so any earlier connected neighbours are dropped.
        _connectedAroundCells = new List<BoardPieceHandler>();
    }

    public void SetInitialRotations()
    {
        // Rotate ignores calls while a turn is in progress, so each step waits for the previous
        // one to finish.
        StartCoroutine(InitialRotating());
    }

    IEnumerator InitialRotating()
    {
        for (int i = 0; i < _initialRotationCounts; i++)
        {
            // Rotate ignores calls during an animation, so without this wait the later turns would
            // be lost.
            while (_isRotating)
            {
                yield return null;
            }
            Rotate();
        }
    }

    public void SetCellID(int id)
    {
        _cellID = id;
    }

    public void SetIsChecked(bool isChecked)
    {
        _isChecked = isChecked;
    }

    public void AddAroundCells(BoardPieceHandler[] aroundCells)
    {
        // Only the first call counts, and later calls leave the neighbours as they are. ToList
        // makes a new list, so later changes to the caller's array do not reach it.
        if (_aroundCells == null)
        {

            var convertedList = aroundCells.ToList<BoardPieceHandler>();
            _aroundCells = new List<BoardPieceHandler>();
            _aroundCells = convertedList;
        }
    }

    public void SetPieceActivator(BoardPieceHandler pieceActivator)
    {
        _pieceActivator = pieceActivator;
    }

    public void Check()
    {
        CheckAroundCells();
        // Check marks and lights the neighbours it reaches but not the piece it is called on.
        // Recursion depth grows with the length of the connected chain.
        foreach (var cell in _connectedAroundCells)
        {
            // Skipping cells already checked is what stops the walk from looping around closed
            // cycles.
            if (cell == null || cell.IsChecked)
            {
                continue;
            }

            cell.SetIsChecked(true);
            cell.SetPieceConnection(true);
            cell.Check();
        }
    }

    void AddConnectedAroundCells(BoardPieceHandler cell, bool isConnected)
    {
        if(_connectedAroundCells == null)
        {
            _connectedAroundCells = new List<BoardPieceHandler>();
        }
        if (!_connectedAroundCells.Contains(cell) & isConnected)
        {
            _connectedAroundCells.Add(cell);
            // The neighbour remembers this piece as the one that activated it. Removing the link
            // below clears that reference.
            cell.SetPieceActivator(this);
        }
        else if (_connectedAroundCells.Contains(cell) && !isConnected)
        {
            _connectedAroundCells.Remove(cell);
            cell.SetPieceActivator(null);
        }
    }

    public void CheckAroundCells()
    {

        // Each side is paired with the neighbour's opposite side (0 with 2, 1 with 3). For
        // example, this piece's connector 1 and the side-1 neighbour's connector 3 must both be
        // open.
        if (_aroundCells[0] != null)
        {
            bool isConnected = ConnectedWithPiece(0, 2, 0);
            SetPieceLocalConnection(0, isConnected);
            AddConnectedAroundCells(_aroundCells[0], isConnected);
        }
        if (_aroundCells[1] != null)
        {
            bool isConnected = ConnectedWithPiece(1, 3, 1);
            SetPieceLocalConnection(1, isConnected);
            AddConnectedAroundCells(_aroundCells[1], isConnected);
        }
        if (_aroundCells[2] != null)
        {
            bool isConnected = ConnectedWithPiece(2, 0,2);
            SetPieceLocalConnection(2, isConnected);
            AddConnectedAroundCells(_aroundCells[2], isConnected);
        }
        if (_aroundCells[3] != null)
        {
            bool isConnected = ConnectedWithPiece(3, 1,3);
            SetPieceLocalConnection(3, isConnected);
            AddConnectedAroundCells(_aroundCells[3], isConnected);
        }
    }

    bool ConnectedWithPiece(int aroundCell, int connectorAroundCell, int connectorCurrentCell)
    {
        // A link exists only when both facing connectors are true.
        return _aroundCells[aroundCell].Connectors[connectorAroundCell] && Connectors[connectorCurrentCell];
    }

    public void SetPieceActive(bool active)
    {
        _isActive = active;
    }

    public void SetPieceConnection(bool connection)
    {
        _hasConnection = connection;
        ConnectionMade(_hasConnection);

        if (_hasConnection)
        {
            SetPieceSprite(_connectedSprite);
        }
        else
        {
            SetPieceSprite(_overlaySprite);
        }
    }

    public void SetConnectors(bool[] connector)
    {
        // The connectors are copied, and _localConnected is sized to match the new connector
        // count.
        bool[] _newConnectors = new bool[connector.Length];
        _localConnected = new bool[_newConnectors.Length];
        for (int i = 0; i < connector.Length; i++)
        {
            _newConnectors[i] = connector[i];
        }
        _connectionRotator = new BoardPieceConnectorRotation(_newConnectors);
    }

    public void SetPieceLocalConnection(int connector, bool localConnected)
    {
        // An index outside the array is ignored rather than throwing.
        if (connector >= 0 && connector < _localConnected.Length)
        {
            _localConnected[connector] = localConnected;
        }
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hover highlighting and clicks below do nothing until SetPieceActive(true).
        if (_isActive)
        {
            PieceSelected(true);
        }

    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if(_isActive)
        {
            Rotate();
        }
    
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_isActive)
        {
            PieceSelected(false);
        }
    }

    void Rotate()
    {
        // Clicks made while a turn is animating are dropped, not queued.
        if (!_isRotating)
        {
            _isRotating = true;
            StartCoroutine(SubRotating());
        }
    }

    IEnumerator SubRotating()
    {
        // The target angle is taken from where the overlay stands when the turn starts.
        float initialAngle = pieceOverlayImage.transform.eulerAngles.z;

        // The logical connectors change at once, before the animation ends. PieceRotated still
        // fires only after the snap.
        _connectionRotator.RotateConnectors();
        _cellValue = _boolConverter.ConvertBool(_connectionRotator.PieceConnectors);

        while (_isRotating)
        {
            // MoveTowardsAngle handles the wrap past 0 and 360 degrees. At a speed of 180 and 60
            // frames per second it moves 3 degrees a frame, so a 90-degree turn takes about 30
            // frames.
            float angle = Mathf.MoveTowardsAngle(pieceOverlayImage.transform.eulerAngles.z, initialAngle - _rotationAngle, _rotationSpeed * Time.deltaTime);
            SetRotation(angle);

            // Once within _rotationLimit degrees of the target, the overlay snaps exactly onto it,
            // so small errors do not build up over many turns.
            if (Mathf.Abs(Mathf.DeltaAngle(angle, initialAngle - _rotationAngle)) < _rotationLimit)
            {
                _isRotating = false;
                SetRotation(initialAngle - _rotationAngle);
            }
            yield return null;
        }

        PieceRotatedMethod();
    }

    void SetRotation(float angle)
    {
        pieceOverlayImage.transform.eulerAngles = new Vector3(0, 0, angle);
    }

    void SetPieceSprite(Sprite pieceSprite)
    {
        pieceOverlayImage.sprite = pieceSprite;
    }

    void ConnectionMade(bool hasConnection)
    {
        pieceConnectionImage.enabled = hasConnection;
    }

    void PieceSelected(bool selected)
    {
        selectedPieceImage.enabled = selected;
    }

    public void ClearConnectedCells()
    {
        // Only this piece's list is cleared. Neighbours keep their PieceActivator references until
        // links are recalculated.
        _connectedAroundCells.Clear();
    }

    void PieceRotatedMethod()
    {
        PieceRotated?.Invoke(this);
    }
}
