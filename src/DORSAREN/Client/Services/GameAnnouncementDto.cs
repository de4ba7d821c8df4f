using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DORSAREN.Client.Services;

/// <summary>
/// 服务端游戏公告 DTO。
/// </summary>
public sealed record GameAnnouncementDto(
    long Id,
    string Title,
    string Version,
    string Summary,
    string Body,
    string PublishTime);

/// <summary>
/// 公告拉取结果。
/// </summary>
public sealed record AnnouncementFetchResult(
    bool Ok,
    IReadOnlyList<GameAnnouncementDto> Items,
    string? Error = null);
