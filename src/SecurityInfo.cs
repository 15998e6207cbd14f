namespace LorviVex;

/// <summary>Account security settings.</summary>
public record SecurityInfo(bool Otp, string Mail, bool Smtp);
