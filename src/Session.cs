namespace LorviVex;

/// <summary>An account session.</summary>
public record Session(string Id, string Token);
