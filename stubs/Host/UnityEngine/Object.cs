// Stand-in for UnityEngine.Object: the base of every engine object; Destroy marks it destroyed.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
        internal bool Destroyed { get; private set; }

        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Destroyed = true;
        }
    }
}
