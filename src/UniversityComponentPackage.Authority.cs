/*
 * Captures a group's member ids, center tile and tile size.
 */
using System.Buffers.Binary;

/// <summary>
/// Record equality compares MemberActorIds by array reference, not contents.
/// </summary>
public sealed record MovieGroupStateSnapshot(
	string GroupId,
	string[] MemberActorIds,
	int CenterTileX,
	int CenterTileY,
	int WidthTiles,
	int HeightTiles);
