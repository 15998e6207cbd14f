/*
 * Plays the three table kinds between two paired accounts through Client.Play. Each call sends an
 * operation, the epoch it is meant for and an index or points, and gets back the table's owner,
 * epoch, cells, turn, winner and lines. Moves, lines and resets carry the epoch read from the
 * first view, and the server refuses them once a reset has moved the epoch on.
 */
using LorviVex;
using Xunit;

/// <summary>X și 0, Patru în linie and Desen în doi, as the table in src/Main.PlayTableAndSettings.cs calls the stub through Client.Play.</summary>
[Collection("stub")]
public sealed class BoardTests(StubServer stub)
{
    [Fact]
    public async Task XoIsPlayedInTurnsToThreeInARowAndRefusesWrongMoves()
    {
        var (mara, alex) = await stub.Pair("b23_xo_mara", "b23_xo_alex");
        // The account that opens the table first owns it and moves first as player 1, on an empty
        // 9-cell board.
        var table = await mara.Play(alex.Me!, "xo");
        Assert.Equal(("b23_xo_mara", 1, ""), (table.Owner, table.Turn, table.Winner));
        Assert.Equal(new int[9], table.Cells);
        long epoch = table.Epoch;
        // The second player is refused the first move because turn is 1.
        Assert.Equal("Nu este rândul tău.", (await Assert.ThrowsAsync<Exception>(() => alex.Play(mara.Me!, "xo", "play-move", epoch, 4))).Message);
        // Moves alternate: the owner fills cells 0 and 1, the other player cells 3 and 4.
        await mara.Play(alex.Me!, "xo", "play-move", epoch, 0); await alex.Play(mara.Me!, "xo", "play-move", epoch, 3);
        await mara.Play(alex.Me!, "xo", "play-move", epoch, 1); await alex.Play(mara.Me!, "xo", "play-move", epoch, 4);
        // Cell 3 is taken, so the move is refused and the turn stays with the owner.
        Assert.Equal("Căsuța este ocupată.", (await Assert.ThrowsAsync<Exception>(() => mara.Play(alex.Me!, "xo", "play-move", epoch, 3))).Message);
        // Cell 2 completes the top row 0, 1, 2, so the winner is player 1, given as a string.
        Assert.Equal("1", (await mara.Play(alex.Me!, "xo", "play-move", epoch, 2)).Winner);
        table = await alex.Play(mara.Me!, "xo");
        Assert.Equal([1, 1, 1, 2, 2, 0, 0, 0, 0], table.Cells);
        // Once a winner is set, a move is refused as finished before the turn is checked.
        Assert.Equal("Partida s-a încheiat.", (await Assert.ThrowsAsync<Exception>(() => alex.Play(mara.Me!, "xo", "play-move", epoch, 5))).Message);
    }

    [Fact]
    public async Task FourDropsEachPieceIntoTheClickedColumnToFourInARow()
    {
        var (mara, alex) = await stub.Pair("b23_four_mara", "b23_four_alex");
        long epoch = (await mara.Play(alex.Me!, "four")).Epoch;
        PlayState table = null!;
        // Mara clicks the top of column 3, Alex a middle cell of column 4.
        for (int i = 0; i < 4; i++)
        {
            // A piece drops to the lowest free cell, so column 3 fills 38, 31, 24, 17 from the
            // bottom up. Cell 25 lies in column 4 (25 mod 7), which fills 39, 32, 25.
            table = await mara.Play(alex.Me!, "four", "play-move", epoch, 3);
            // The other player stops after three moves, so the owner's fourth piece ends the game.
            if (i < 3) await alex.Play(mara.Me!, "four", "play-move", epoch, 25);
        }
        Assert.Equal(42, table.Cells.Length);
        // The owner's vertical run 38, 31, 24, 17 makes four in a row, and the other column stays
        // one short at 18.
        Assert.Equal([1, 1, 1, 1], new[] { 38, 31, 24, 17 }.Select(c => table.Cells[c]));
        Assert.Equal([2, 2, 2, 0], new[] { 39, 32, 25, 18 }.Select(c => table.Cells[c]));
        Assert.Equal("1", table.Winner);
    }

    [Fact]
    public async Task LinesDrawnOnOneSideAreReadBackByTheOtherAfterItsCount()
    {
        var (mara, alex) = await stub.Pair("b23_draw_mara", "b23_draw_alex");
        long epoch = (await mara.Play(alex.Me!, "draw")).Epoch;
        // A line is a colour from 0 to 7 followed by an even count of coordinates. The reply lists
        // only the lines after the given count, so count 0 returns the first line.
        Assert.Equal([[1, 10, 20, 30, 40]], (await mara.Play(alex.Me!, "draw", "play-line", epoch, 0, [1, 10, 20, 30, 40])).Lines);
        // With count 1 the reply holds only the new line.
        Assert.Equal([[7, 500, 500, 500, 500]], (await mara.Play(alex.Me!, "draw", "play-line", epoch, 1, [7, 500, 500, 500, 500])).Lines);
        // The other side reading from count 0 gets both lines in order; from count 2 nothing is
        // new.
        Assert.Equal([[1, 10, 20, 30, 40], [7, 500, 500, 500, 500]], (await alex.Play(mara.Me!, "draw", "play-view", epoch, 0)).Lines);
        Assert.Empty((await alex.Play(mara.Me!, "draw", "play-view", epoch, 2)).Lines);
    }

    [Fact]
    public async Task AResetStartsANewEpochWithAnEmptyBoardAndRefusesMovesForTheOldOne()
    {
        var (mara, alex) = await stub.Pair("b23_reset_mara", "b23_reset_alex");
        long epoch = (await mara.Play(alex.Me!, "xo")).Epoch;
        await mara.Play(alex.Me!, "xo", "play-move", epoch, 4);
        // Either player can reset, and the reply carries a new epoch, empty cells, turn 1 and no
        // winner.
        var fresh = await alex.Play(mara.Me!, "xo", "play-reset", epoch);
        Assert.NotEqual(epoch, fresh.Epoch);
        Assert.Equal(new int[9], fresh.Cells);
        Assert.Equal((1, ""), (fresh.Turn, fresh.Winner));
        // A move sent for the old epoch is refused.
        await Assert.ThrowsAsync<Exception>(() => mara.Play(alex.Me!, "xo", "play-move", epoch, 0));
        // The view shows the reset board, without the move played before the reset.
        Assert.Equal(new int[9], (await mara.Play(alex.Me!, "xo")).Cells);
    }
}
