// Stand-in for Il2CppSystem's generic list: the IL2CPP List<T> the game hands over.
namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
