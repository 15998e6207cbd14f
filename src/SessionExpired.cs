/*
 * An exception type whose fixed Romanian message asks the user to reconnect after the session
 * expires.
 */
using System;

namespace LorviVex;

public sealed class SessionExpired : Exception
{
    public SessionExpired() : base("Sesiunea a expirat. Reconectează-te.") { }
}
