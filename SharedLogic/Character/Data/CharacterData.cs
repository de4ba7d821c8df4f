/*
 * Mutable character record holding identity, sect, model key, level and experience, five attribute
 * values, free points, and current HP and MP. The parameterless constructor allows object
 * initializers and serializers to build it.
 */
namespace Lordemex.SharedLogic.Character.Data;

public class CharacterData
{
    public CharacterData() { }

    public CharacterData(int id, string name, int race)
    {
        Id = id;
        Name = name;
        Race = race;
    }

    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>0 人, 1 魔, 2 仙.</summary>
    public int Race { get; set; }
    public string ModelKey { get; set; } = "";
    public string Sect { get; set; } = "";
    public int Level { get; set; }
    public long Exp { get; set; }
    public long ExpToNextLevel { get; set; }
    public int Constitution { get; set; }
    public int Mana { get; set; }
    public int Strength { get; set; }
    public int Endurance { get; set; }
    public int Agility { get; set; }
    public int FreePoints { get; set; }
    public int Hp { get; set; }
    public int Mp { get; set; }
}
