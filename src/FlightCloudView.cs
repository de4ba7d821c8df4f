/*
 * Draws drifting cloud sprites on a canvas layer while flying, fading them in and out. SetFlying
 * builds the cloud pool from the "cloud" settings the first time flying starts, then turns on
 * per-frame processing. _Process moves each cloud left, animates its frames, respawns it at the
 * right edge once it leaves the screen, and sets its alpha from the shared fade opacity.
 * Processing switches itself off once flying has stopped and the opacity reaches zero.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;

public partial class FlightCloudView : CanvasLayer
{
	private sealed class Material
	{
		public WasReader Reader = null!;
		public float Weight;
		public float MinScale;
		public float MaxScale;
	}

	private sealed class Cloud
	{
		public Sprite2D Sprite = null!;
		public Material Material = null!;
		public Vector2 Position;
		public float Speed;
		public float Scale;
	}

	private readonly List<Material> _materials = new();
	private readonly List<Cloud> _clouds = new();
	private readonly RandomNumberGenerator _random = new();
	private bool _flying;
	private float _opacity;
	private float _elapsed;

	private JsonElement Settings => OfficialFlightVisuals.Data.GetProperty("cloud");

	public override void _Ready()
	{
		Layer = 1;
		_random.Randomize();
		SetProcess(false);
	}

	public void SetFlying(bool flying)
	{
		_flying = flying;
		if (flying && _clouds.Count == 0)
			Build();
		// Processing stays on after landing until the fade-out finishes.
		if (flying || _opacity > 0f)
			SetProcess(true);
	}

	private void Build()
	{
		foreach (var item in Settings.GetProperty("materials").EnumerateArray())
		{
			_materials.Add(new Material
			{
				Reader = LayeredWasStack.LoadCachedReader(AssetPaths.ClientAsset(item.GetProperty("asset_key").GetString()!)),
				Weight = item.GetProperty("percentage").GetSingle(),
				MinScale = item.GetProperty("scale_min").GetSingle(),
				MaxScale = item.GetProperty("scale_max").GetSingle(),
			});
		}
		var count = (int)Settings.GetProperty("num_per_screen").GetSingle();
		for (var i = 0; i < count; i++)
		{
			var cloud = new Cloud { Sprite = new Sprite2D { Centered = false } };
			AddChild(cloud.Sprite);
			_clouds.Add(cloud);
			Spawn(cloud, true);
		}
		GameLog.I($"[Flight.Cloud] original_materials={_materials.Count} count={_clouds.Count}");
	}

	private void Spawn(Cloud cloud, bool initial)
	{
		var roll = _random.RandfRange(0f, 100f);
		var material = _materials[^1];
		// Weighted pick: subtract each weight from a roll in 0..100. For weights 30 and 70, a roll
		// of 45 becomes 15, then -55, so the second material is chosen. The last material is the
		// fallback if the weights add up to less than the roll.
		foreach (var candidate in _materials)
		{
			roll -= candidate.Weight;
			if (roll <= 0f)
			{
				material = candidate;
				break;
			}
		}
		cloud.Material = material;
		cloud.Scale = _random.RandfRange(material.MinScale, material.MaxScale);
		cloud.Speed = _random.RandfRange(Settings.GetProperty("speed_min").GetSingle(), Settings.GetProperty("speed_max").GetSingle());
		var size = GetViewport().GetVisibleRect().Size;
		// The first spawn scatters clouds across the screen. Later respawns start at the right
		// edge.
		cloud.Position = new Vector2(initial ? _random.RandfRange(0f, size.X) : size.X, _random.RandfRange(0f, size.Y));
		cloud.Sprite.Scale = Vector2.One * cloud.Scale;
	}

	public override void _Process(double delta)
	{
		var duration = _flying ? Settings.GetProperty("fade_in_time").GetSingle() : OfficialFlightVisuals.Duration;
		// The step size reaches the target in one full duration. With a duration of 2 and a delta
		// of 0.5, the opacity moves by 0.25.
		_opacity = Mathf.MoveToward(_opacity, _flying ? 1f : 0f, (float)delta / duration);
		_elapsed += (float)delta;
		foreach (var cloud in _clouds)
		{
			// Loops the animation at ten frames per second.
			var frame = (int)(_elapsed * 10f) % cloud.Material.Reader.FrameNum;
			var (texture, offsetX, offsetY) = LayeredWasStack.GetCachedFrameTextureWithOffset(cloud.Material.Reader, 0, frame);
			cloud.Position.X -= cloud.Speed * (float)delta;
			// A cloud respawns only after its scaled width has fully passed the left edge.
			if (cloud.Position.X < -texture.GetWidth() * cloud.Scale)
				Spawn(cloud, false);
			cloud.Sprite.Texture = texture;
			cloud.Sprite.Position = cloud.Position - new Vector2(offsetX, offsetY) * cloud.Scale;
			var modulate = cloud.Sprite.Modulate;
			// The alpha setting is on a 0–256 scale and is multiplied by the fade.
			modulate.A = _opacity * Settings.GetProperty("alpha").GetSingle() / 256f;
			cloud.Sprite.Modulate = modulate;
		}
		if (!_flying && _opacity == 0f)
			SetProcess(false);
	}
}
