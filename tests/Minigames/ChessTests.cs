using GallaTix.GarsaTo.Minigames.Chess;
using GallaTix.GarsaTo.Minigames.Chess.AI;
using Xunit;

public class ChessTests
{
    [Fact]
    public void J55_Chess_AiFindsBackRankMate()
    {
        var match = new ChessMatch("6k1/5ppp/8/8/8/8/5PPP/R5K1 w - - 0 1");
        var ai = new AlphaBetaOpponent(new OpponentSettings { SearchDepth = 2, Seed = 1 });

        Assert.True(match.TryMakeMove(ai.ChooseMove(match.Board)));
        Assert.Equal(GameResult.Checkmate, match.Result);
    }
}
