/*
 * Immutable records holding a WeChat order's creation identifiers and its paid status.
 */
namespace EventPlayerDesktop.Core.Network;

public sealed record WechatOrderResult(
    bool Ok,
    string Message,
    string OutTradeNo,
    string PrepayId);

public sealed record WechatOrderStatus(
    bool Ok,
    string Message,
    bool IsPaid);
