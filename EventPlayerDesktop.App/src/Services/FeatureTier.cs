namespace EventPlayerDesktop.App.Services;

/// <summary>机能层级：免费 → 登录 → 高级</summary>
public enum FeatureTier { Free, Login, Premium }
