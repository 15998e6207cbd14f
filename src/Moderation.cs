namespace LorviVex;

/// <summary>Known accounts and open reports.</summary>
public record Moderation(UserRow[] Users, ReportRow[] Issues);
