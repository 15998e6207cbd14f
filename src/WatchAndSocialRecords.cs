/*
 * Immutable positional records with value equality, carrying video choices, social posts and their
 * comments, watch-party state, and voice peers between parts of the messenger.
 */
namespace LorviVex;

public record VideoChoice(string Title, string Url);

public record SocialPost(
    long Id, string Author, string Text, long Created,
    bool Moment, bool Photo, int Likes, bool Liked, int Comments);

public record SocialComment(long Id, string Author, string Text, long Created);

public record PartyInfo(
    string Host, string Clip, bool Playing, double Seconds,
    long Revision, int Watching, string Room);

public record VoicePeer(string Name, string Key, string Signal);
