namespace EventPlayerDesktop.App.ViewModels;

/// <summary>
/// 프리미엄 화면 비교 표의 한 줄
/// </summary>
public sealed record PremiumFeatureRow(string Condition, string Features, bool IsPremium);
