/*
 * Chess minigame tests covering several behaviours: the alpha-beta opponent finding a mate, and
 * the paid NPC challenge that loads a separate chess scene and then returns the player to town.
 * They also cover restarting a match while the AI is thinking, and square colouring. Scenes are
 * built in code and registered by name with SceneManager.RegisterSceneBuilder, so loading "Town"
 * or "ChessMinigame" runs TownScene or ChessScene. Those builder callbacks capture the
 * MoneyHandler, player and controller for the assertions. Moves are made by clicking
 * ChessBoardSquareView objects found by their squareIndex, with a1 at 0 and h1 at 7.
 */
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using GallaTix.GarsaTo.Minigames.Chess;
using GallaTix.GarsaTo.Minigames.Chess.AI;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class ChessTests : GameTest
{
    [Fact]
    public void J55_Chess_AiFindsBackRankMate()
    {
        // In this FEN, White has a rook on a1 and a king on g1, and Black's king on g8 is walled
        // in by its own f7–h7 pawns. Ra8 is therefore mate in one, which a depth-2 search with a
        // fixed seed must find.
        var match = new ChessMatch("6k1/5ppp/8/8/8/8/5PPP/R5K1 w - - 0 1");
        var ai = new AlphaBetaOpponent(new OpponentSettings { SearchDepth = 2, Seed = 1 });

        Assert.True(match.TryMakeMove(ai.ChooseMove(match.Board)));
        Assert.Equal(GameResult.Checkmate, match.Result);
    }

    /// <summary>
    /// The same mate-in-one position, reused as the winning start of the NPC match test.
    /// </summary>
    const string MateInOne = "6k1/5ppp/8/8/8/8/5PPP/R5K1 w - - 0 1";

    /// <summary>
    /// Builds the town: a tagged player with a small collider, the level manager listing it, both
    /// money inventories, a MoneyHandler, the decision panel and the chess NPC's trigger at (3, 0,
    /// 0). The player comes back through out because the scene-builder lambda assigns it for the
    /// test.
    /// </summary>
    static MoneyHandler TownScene(ChessChallengeProfile profile, out Character player)
    {
        player = MakeWith<Character>("Player", ("CharacterType", Character.CharacterTypes.Player));
        player.gameObject.tag = "Player";
        player.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
        MakeWith<LevelManager>("LevelManager", ("SceneCharacters", new List<Character> { player }));
        MakeWith<Inventory>("KoalaMoneyInventory", ("Content", new InventoryItem[1]));
        MakeWith<Inventory>("KoalaOrcMoneyInventory", ("Content", new InventoryItem[1]));
        var money = MakeWith<MoneyHandler>("Money", ("coinReference", Resources.Load<InventoryItem>("Items/Coin")), ("orcCoinReference", Resources.Load<InventoryItem>("Items/Orc_Coin")));
        MakeWith<NPCOfferDecisionPanel>("DecisionPanel-NPC");
        // The NPC stays inactive until its profile and a short scene-load delay are set, so the
        // component's Awake and OnEnable run only after those fields hold the test values.
        var npc = new GameObject("ChessNpc");
        npc.SetActive(false);
        npc.transform.position = new Vector3(3, 0, 0);
        npc.AddComponent<BoxCollider2D>().isTrigger = true;
        var chess = npc.AddComponent<ChessNpcInteractable>();
        Set(chess, "challengeProfile", profile);
        Set(chess, "sceneLoadDelay", 0.05f);
        npc.SetActive(true);
        return money;
    }

    static ChessMinigameController ChessScene()
    {
        var root = new GameObject("ChessSceneRoot");
        var game = MakeWith<ChessMinigameController>("Game", ("runAiOnBackgroundThread", false), ("minThinkSeconds", 0f));
        var board = new GameObject("Board");
        // All 64 square views are parented while the board is inactive, so they exist before
        // ChessBoardView starts up on activation.
        board.SetActive(false);
        for (int i = 0; i < 64; i++) new GameObject("Square" + i).AddComponent<ChessBoardSquareView>().transform.SetParent(board.transform, false);
        board.AddComponent<ChessBoardView>();
        board.SetActive(true);
        root.AddComponent<ChessSceneController>();
        return game;
    }

    /// <summary>
    /// Finds the square view whose private squareIndex matches and clicks it with a null event.
    /// First throws if no view has that index.
    /// </summary>
    static void ClickSquare(int square) =>
        Object.FindObjectsOfType<ChessBoardSquareView>().First(v => Get<int>(v, "squareIndex") == square).OnPointerClick(null);

    [Theory]
    [InlineData(true, 65)]
    [InlineData(false, 40)]
    public void J55_Chess_NpcMatchChargesEntryOnReturnAndPaysRewardOnlyOnWin(bool win, int expectedCoins)
    {
        // Entry costs 10 and a win pays 25. From 50 coins a win ends at 50 − 10 + 25 = 65 and a
        // loss at 50 − 10 = 40.
        var profile = Asset<ChessChallengeProfile>(("entryCostAmount", 10), ("winRewardAmount", 25));
        MoneyHandler money = null;
        Character player = null;
        SceneManager.RegisterSceneBuilder("Town", () => money = TownScene(profile, out player));
        ChessMinigameController game = null;
        SceneManager.RegisterSceneBuilder("ChessMinigame", () => game = ChessScene());
        SceneManager.LoadScene("Town");
        // The player is placed on the NPC's trigger so the X tap below starts the offer.
        player.transform.position = new Vector3(3, 0, 0);
        Frames(2);
        money.AddCommonMoney(50);
        Tap(KeyCode.X);
        Assert.True(NPCOfferDecisionPanel.Instance.IsOpen);
        // Confirms through the panel's private HandleConfirm handler, then waits until the chess
        // scene builder has run.
        Call(NPCOfferDecisionPanel.Instance, "HandleConfirm", (object)null);
        Assert.True(Until(() => game != null, 60));
        Frames(2);

        // A win plays a1→a8 in the mate position. A loss starts from only the two kings and
        // Black's pawns, plays Kg1→f1 and waits for the AI's reply, leaving the match unfinished.
        game.StartNewMatch(win ? MateInOne : "6k1/5ppp/8/8/8/8/8/6K1 w - - 0 1");
        ClickSquare(win ? 0 : 6);
        ClickSquare(win ? 56 : 5);
        if (!win) Assert.True(Until(() => !game.IsAiThinking && game.IsPlayerTurn, 60));
        Assert.Equal(win, game.Match.IsOver);
        Object.FindObjectOfType<ChessSceneController>().QuitToSourceScene();

        // The return counts as complete only once Town is active again and no chess return is
        // pending. The player must then be back at (3, 0, 0), with coins reflecting the fee and
        // any reward.
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Town" && !ChessReturnRuntime.HasPendingReturn, 120));
        Assert.Equal(new Vector3(3, 0, 0), player.transform.position);
        Assert.Equal(expectedCoins, money.CoinsQuantity);
    }

    [Fact]
    public void J55_Chess_NewMatchIsNotPlayedByTheAiRoutineOfTheOldOne()
    {
        // With Black for the player the AI moves first, so it is thinking right after the start.
        var game = MakeWith<ChessMinigameController>("Game", ("runAiOnBackgroundThread", false), ("minThinkSeconds", 0f), ("playerColor", PieceColor.Black));
        game.StartNewMatch();
        Assert.True(game.IsAiThinking);
        // Restarting as White while the old AI turn is under way must leave the new match waiting
        // for the player. After 5 frames it is still White's and the player's turn.
        game.SetPlayerColor(PieceColor.White);
        game.StartNewMatch();
        Frames(5);
        Assert.True(game.IsPlayerTurn);
        Assert.Equal(PieceColor.White, game.Match.SideToMove);
    }

    [Fact]
    public void J55_Chess_SquareA1IsDrawnDarkAndH1Light()
    {
        // Local factory for a square with a fresh background Image, whose colour is read after
        // creation.
        ChessBoardSquareView Square(int index) => MakeWith<ChessBoardSquareView>("Square", ("squareIndex", index), ("backgroundImage", Make<Image>()));
        // Indices 0 (a1) and 63 (h8) take darkColor, while 7 (h1) does not.
        var dark = Get<Color>(Square(0), "darkColor");
        Assert.Equal(dark, Get<Image>(Square(0), "backgroundImage").color);
        Assert.NotEqual(dark, Get<Image>(Square(7), "backgroundImage").color);
        Assert.Equal(dark, Get<Image>(Square(63), "backgroundImage").color);
    }
}


