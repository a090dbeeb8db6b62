// Stand-in for the game's character avatar (Il2CppScheduleOne.AvatarFramework.Avatar).
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour { }
}
