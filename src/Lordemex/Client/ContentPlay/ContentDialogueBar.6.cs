using DORSAREN.UI;
using DORSAREN.UI.OfficialKit;
using Godot;

namespace Lordemex.Client.ContentPlay;

public partial class ContentDialogueBar
{
}
