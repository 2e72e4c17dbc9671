using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MinigamesTests : GameTest
{
    static Character Player(Vector3 at)
    {
        var c = MakeWith<Character>("Player", ("CharacterType", Character.CharacterTypes.Player));
        c.gameObject.tag = "Player";
        c.transform.position = at;
        c.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { c }));
        return c;
    }

    static BoardPieceHandler Cell(bool[] connectors, float initialSteps = 0)
    {
        var cell = MakeWith<BoardPieceHandler>("Cell", ("pieceOverlayImage", Make<Image>()), ("pieceConnectionImage", Make<Image>()),
            ("selectedPieceImage", Make<Image>()), ("pieceKindText", Make<TextMeshProUGUI>()));
        cell.Initialize(new BoardPieceData { initialAngle = initialSteps, rotationAngle = 90, rotationSpeed = 900, rotationLimit = 1 });
        cell.SetConnectors(connectors);
        cell.SetPieceActive(true);
        return cell;
    }

    [Fact]
    public void J60_PipePuzzleCell_ClickRotatesAndFloodFillConnectsTheChain()
    {
        var a = Cell(new[] { false, true, false, false });
        var b = Cell(new[] { true, false, true, false });
        var c = Cell(new[] { false, false, false, true });
        a.AddAroundCells(new BoardPieceHandler[] { null, b, null, null });
        b.AddAroundCells(new BoardPieceHandler[] { null, c, null, a });
        c.AddAroundCells(new BoardPieceHandler[] { null, null, null, b });
        a.Check();
        Assert.False(b.HasConnection);

        int rotated = 0;
        b.PieceRotated += _ => rotated++;
        b.OnPointerClick(null);
        Assert.True(Until(() => rotated == 1, 60));
        Assert.Equal(new[] { false, true, false, true }, b.Connectors);

        a.SetIsChecked(true);
        a.Check();
        Assert.True(b.HasConnection && c.HasConnection);
        Assert.Same(b, c.PieceActivator);
    }

    [Fact]
    public void J60_PipePuzzleCell_InitialStepsAllApplyAndInactiveCellIgnoresClicks()
    {
        var cell = Cell(new[] { true, true, false, false }, 2.7f);
        cell.SetInitialRotations();
        Frames(30);
        Assert.Equal(new[] { false, false, true, true }, cell.Connectors);
        cell.SetPieceActive(false);
        cell.OnPointerClick(null);
        Frames(30);
        Assert.Equal(new[] { false, false, true, true }, cell.Connectors);
    }

    static ScrapYardPuzzleController Yard(Transform reset, params Vector2Int[] crates)
    {
        var yard = new GameObject("Yard");
        yard.SetActive(false);
        var bounds = yard.AddComponent<BoxCollider2D>();
        bounds.isTrigger = true;
        bounds.size = new Vector2(5, 5);
        yard.transform.position = new Vector3(2.5f, 2.5f, 0);
        foreach (var cell in crates)
        {
            var box = new GameObject("Crate");
            box.transform.SetParent(yard.transform, false);
            box.transform.position = new Vector3(cell.x + 0.5f, cell.y + 0.5f, 0);
            box.AddComponent<Rigidbody2D>();
            box.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
            box.AddComponent<PuzzlePushable>();
        }
        var controller = yard.AddComponent<ScrapYardPuzzleController>();
        Set(controller, "puzzleBounds", bounds);
        Set(controller, "playerResetPoint", reset);
        Set(controller, "retryButtonSprite", Resources.Load<Sprite>("Retry"));
        yard.SetActive(true);
        return controller;
    }

    static TutorialPanelController TutorialPanel()
    {
        var go = new GameObject("TutorialPanel", typeof(RectTransform));
        go.SetActive(false);
        RectTransform Rect(string name, Transform parent) { var g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(parent, false); return (RectTransform)g.transform; }
        var tutorials = Rect("Tutorials", go.transform);
        Rect("ExplanationContainer", tutorials);
        Rect("TutorialTitleContainer", go.transform);
        var panel = go.AddComponent<TutorialPanelController>();
        go.SetActive(true);
        return panel;
    }

    [Fact]
    public void J59_CratePuzzle_AttackPushesCrateOneCellAndResetRestoresCrateAndPlayer()
    {
        var reset = new GameObject("Reset").transform;
        reset.position = new Vector3(0.5f, 0.5f, 0);
        var yard = Yard(reset, new Vector2Int(2, 2));
        var crate = yard.GetComponentInChildren<PuzzlePushable>();
        var player = Player(new Vector3(1.5f, 2.5f, 0));
        Frames(2);
        Assert.Equal(new Vector2Int(2, 2), crate.CurrentCell);

        Assert.True(yard.TryHitPushables(new Vector2(2.2f, 2.5f), Vector2.one, Vector2.right, new HashSet<int>()));
        Assert.True(Until(() => !crate.IsMoving, 60));
        Assert.Equal(new Vector2Int(3, 2), crate.CurrentCell);
        Assert.Equal(3.5f, crate.transform.position.x, 3);

        Frames(10);
        Assert.True(ScrapYardPuzzleController.TryRefreshActivePuzzle());
        Assert.True(Until(() => player.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal, 120));
        Assert.Equal(new Vector2Int(2, 2), crate.CurrentCell);
        Assert.Equal(reset.position, player.transform.position);
    }

    [Fact]
    public void J59_CratePuzzle_TrappedPlayerGetsRetryTipThatResetsThePuzzle()
    {
        var reset = new GameObject("Reset").transform;
        var panel = TutorialPanel();
        var yard = Yard(reset, new Vector2Int(1, 2), new Vector2Int(3, 2), new Vector2Int(2, 1), new Vector2Int(2, 3));
        var player = Player(new Vector3(2.5f, 2.5f, 0));
        Frames(5);
        System.Console.WriteLine("DBG exit=" + yard.HasWalkableExit(player.transform.position) + " active=" + (ScrapYardPuzzleController.ActiveController == yard) + " cond=" + player.ConditionState.CurrentState + " show=" + panel.IsShowing);
        foreach (var p in yard.GetComponentsInChildren<PuzzlePushable>()) System.Console.WriteLine("DBG " + p.CurrentCell);
        Assert.True(Until(() => panel.CurrentTutorialId == "SCRAPYARD_RETRY", 300));

        System.Array.Find(panel.GetComponentsInChildren<Button>(true), b => b.name == "RetryButton").onClick.Invoke();
        Assert.True(Until(() => player.transform.position == reset.position, 120));
        Assert.False(panel.IsShowing);
    }
}
