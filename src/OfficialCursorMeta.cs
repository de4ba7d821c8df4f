/// <summary>
/// Immutable cursor description: id, name, hash, packing, fallback and display flags.
/// </summary>
public readonly record struct OfficialCursorMeta(
	OfficialCursorId Id,
	string OfficialName,
	uint WdfHash,
	bool IsDirectPacked,
	OfficialCursorId FallbackId,
	bool AnimateFrames,
	bool RotateSprite);
