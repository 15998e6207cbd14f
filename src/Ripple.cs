/*
 * Immutable record of one ripple at point X, Y, tagged with a peer and a sequence number.
 */
namespace LorviVex;

public record Ripple(
    string Peer,
    long Seq,
    int X,
    int Y);
