/*
 * Two immutable game-state records; record equality compares their arrays by reference, not by
 * element values.
 */
using System;

namespace LorviVex;

public record SudokuState(
    long Id,
    string Phase,
    int[] Puzzle,
    string Creator,
    string Winner,
    long Elapsed,
    int Level);

public record PlayState(
    string Owner,
    long Epoch,
    int Version,
    int[] Cells,
    string Winner,
    int Turn,
    int[][] Lines);
