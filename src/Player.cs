using Godot;

// Player — player-controlled entity in the overworld.
public partial class Player : CharacterEntity
{
    public static Player Instance { get; private set; }

    public override void _Ready()
    {
        // Last player whose _Ready ran becomes the shared instance.
        Instance    = this;
        CharacterId = 0;
        base._Ready();
    }
}
