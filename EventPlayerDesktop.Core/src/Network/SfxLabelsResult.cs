/*
 * Immutable records for a label lookup outcome: success flag, message, optional revision, and
 * items with per-language names and ordering.
 */
using System.Collections.Generic;

namespace EventPlayerDesktop.Core.Network;

public sealed record SfxLabelItem(
    string FileKey,
    string FileName,
    string NameZhCn,
    string NameZhTw,
    string NameEn,
    int SortOrder = 0);

public sealed record SfxLabelsResult(
    bool Ok,
    string Message,
    IReadOnlyList<SfxLabelItem> Items,
    string? Revision = null);
