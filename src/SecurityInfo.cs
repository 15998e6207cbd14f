namespace LorviVex;

/// <summary>Account security settings; Codes counts the active recovery codes.</summary>
public record SecurityInfo(bool Otp, string Mail, bool Smtp, int Codes = 0);
