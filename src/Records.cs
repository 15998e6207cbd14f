/*
 * Positional records that carry a call's state, the server's full update and admin list rows; they
 * hold data only, with no methods of their own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorviVex;

/// <summary>
/// Only the first six values are required; Room, Host, Participants, Waiting and Links stay null
/// when the caller leaves them out.
/// </summary>
public record LiveCall(
  string Id,
  string Peer,
  bool Outgoing,
  bool Video,
  bool Accepted,
  string Description,
  string? Room = null,
  string? Host = null,
  string[]? Participants = null,
  string[]? Waiting = null,
  MediaLink[]? Links = null);

/// <summary>
/// Effects and Vaults default to null and WatchInvites to zero, so code reading them must handle
/// the null case.
/// </summary>
public record Feed(
  Contact[] Contacts,
  Message[] Messages,
  string Status,
  int Face,
  string Photo,
  ContactGroup[] Groups,
  Room[] Rooms,
  LiveCall? Call,
  bool Admin,
  Message[] Revisions,
  long Cursor,
  Ripple[]? Effects = null,
  Dictionary<string, string>? Vaults = null,
  int WatchInvites = 0)
{
  /// <summary>The own name as shown to friends.</summary>
  public string Display { get; init; } = "";
  /// <summary>The status to go back to when the Music status ends.</summary>
  public string ReturnStatus { get; init; } = "Online";
  public bool LastSeen { get; init; } = true;
  public bool Receipts { get; init; } = true;
  public bool PreviewMessages { get; init; } = true;
  public bool ReactionNotifications { get; init; } = true;
  public bool PendingBuzz { get; init; }
  public long[] Pinned { get; init; } = [];
  public long[] Favorites { get; init; } = [];
}

/// <summary>The body of PATCH /status: the new status and the privacy switches sent with it.</summary>
public record StatusInput(string Status, bool LastSeen, bool Receipts, string ReturnStatus, bool PreviewMessages, bool ReactionNotifications, bool PendingBuzz, string Music);

/// <summary>One guest of a conference call and whether the guest is asked for video.</summary>
public record CallSetup(string Peer, bool Video);

/// <summary>What a Client.Call reply may carry; members the reply leaves out stay empty.</summary>
public record Reply(bool Otp = false, string K = "", string Mail = "", string Err = "", int Sent = 0);

/// <summary>One move or stroke list on a drawing or game board.</summary>
public record Row(string From, string Text);

/// <summary>One row of the operator's user list: an account and its admin and suspended flags.</summary>
public record UserRow(string Id, bool Admin, bool Suspended);

/// <summary>One report for the operator's queue.</summary>
public record ReportRow(
  long Id,
  string Reporter,
  string Peer,
  string Reason,
  long Stamp);
