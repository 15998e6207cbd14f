/*
 * All members default to null or zero; callers fill only what applies.
 */
namespace LorviVex;

public record SocialReply(
    SocialPost[]? Posts = null,
    SocialComment[]? Comments = null,
    PartyInfo[]? Parties = null,
    PartyInfo? Party = null,
    long Id = 0,
    long Now = 0,
    VoicePeer[]? Voice = null);
