// Stand-in for the game's character avatar (Il2CppScheduleOne.AvatarFramework): its look
// settings, a rig of bones with the head, and the eyes with their lids. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    public class AvatarLayer
    {
        public string Path;
        public Color Tint;
    }

    public class AvatarSettings
    {
        public float Gender, Height = 1f, Weight;
        public Color SkinColor, HairColor;
        public string HairPath;
        public float EyebrowScale, EyebrowThickness, EyebrowRestingHeight, EyebrowRestingAngle;
        public Color LeftEyeLidColor, RightEyeLidColor;
        public float LeftEyeTop, LeftEyeBottom, RightEyeTop, RightEyeBottom;
        public string EyeballMaterial;
        public Color EyeBallTint;
        public float PupilDilation;
        public List<AvatarLayer> FaceLayers = new(), BodyLayers = new(), Accessories = new();
    }

    public class Avatar : MonoBehaviour
    {
        private const float HeadHeight = 1.62f;

        public AvatarSettings CurrentSettings { get; private set; }
        public Transform HeadBone { get; private set; }
        public Transform[] Bones { get; private set; }

        /// <summary>The rig: hips, spine, head with two eyes, arms and legs.</summary>
        protected internal override void Awake()
        {
            var bones = new List<Transform>();
            Transform Bone(string name, Transform parent, float up)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.position = transform.position + Vector3.up * up;
                bones.Add(t);
                return t;
            }
            var hips = Bone("Hips", transform, 0.95f);
            var spine = Bone("Spine", hips, 1.2f);
            HeadBone = Bone("Head", spine, HeadHeight);
            foreach (var side in new[] { "Left", "Right" })
            {
                new GameObject(side + "Eye").AddComponent<Eye>().transform.SetParent(HeadBone, false);
                Bone(side + "Arm", spine, 1.4f);
                Bone(side + "Leg", hips, 0.5f);
            }
            Bones = bones.ToArray();
        }

        /// <summary>
        /// In this stub, loading only stores the settings and sets the head bone 1.62 × Height
        /// above the avatar, for example 1.782 at Height 1.1. No layer, colour or eye value is
        /// applied to anything.
        /// </summary>
        public void LoadAvatarSettings(AvatarSettings settings)
        {
            CurrentSettings = settings;
            HeadBone.position = transform.position + Vector3.up * (HeadHeight * settings.Height);
        }
    }

    public class Eye : MonoBehaviour
    {
        public bool _isBlinking;
        public float _eyelidRestingPosition = 0.5f;
        public float EyelidPosition { get; private set; } = 0.5f;

        public void StopEyeCoroutines() => _isBlinking = false;
        public void SetEyelidPosition(float position) => EyelidPosition = position;
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    /// <summary>The character standing in the main menu.</summary>
    public class MainMenuRig : MonoBehaviour
    {
        public AvatarFramework.Avatar Avatar { get; set; }
    }
}
