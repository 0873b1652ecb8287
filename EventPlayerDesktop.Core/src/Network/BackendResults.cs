/*
 * Immutable records that backend calls return: each result carries an Ok flag and message, plus a
 * session, a bound-device list or priced payment plans.
 */
using System.Collections.Generic;

namespace EventPlayerDesktop.Core.Network;

/// <summary>
/// Code defaults to 0 and Json to null when a caller leaves them out, and Session is nullable.
/// </summary>
public sealed record LoginResult(bool Ok, string Message, AccountSession? Session, int Code = 0, string? Json = null);
public sealed record AuthActionResult(bool Ok, string Message, int Code = 0, string? Json = null);
public sealed record BoundDevice(long Id, string DeviceId, string DeviceName, string BoundAt);
public sealed record DeviceListResult(bool Ok, string Message, IReadOnlyList<BoundDevice> Devices);
public sealed record PayPlan(string Plan, string Mode, long AmountFen, string AmountText, string ProductId, string UnavailableReason);
public sealed record PlansResult(bool Ok, string Message, string Currency, bool AutoRenewEnabled, IReadOnlyList<PayPlan> Plans);
