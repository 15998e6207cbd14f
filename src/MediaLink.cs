/*
 * Immutable record pairing a media id and description with a peer.
 */
namespace LorviVex;

public record MediaLink(string Id, string Peer, bool Outgoing, string Description);
