namespace Lordemex.SharedLogic.Character.Data;

public class ReactiveCollection<T>
{
}
