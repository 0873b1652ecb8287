namespace EventPlayerDesktop.App.Services;

/// <summary>功能被拦下的原因：无 / 需要登录 / 需要购买</summary>
public enum AccessBlock { None, NeedLogin, NeedPurchase }
