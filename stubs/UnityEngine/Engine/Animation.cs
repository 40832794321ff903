// Stand-in for Unity's animation (UnityEngine, UnityEngine.Playables, UnityEngine.Animations): animators and playable graphs hold
// parameters, weights and times and pose nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AvatarMaskBodyPart { Root, Body, Head, LeftLeg, RightLeg, LeftArm, RightArm, LeftFingers, RightFingers, LeftFootIK, RightFootIK, LeftHandIK, RightHandIK, LastBodyPart }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class AvatarMask : Object
    {
        readonly bool[] _parts = new bool[(int)AvatarMaskBodyPart.LastBodyPart];

        public AvatarMask() => Array.Fill(_parts, true);

        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => _parts[(int)index] = value;
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class HumanTrait
    {
        public static int MuscleCount => 95;
    }

    public sealed class HumanPoseHandler : IDisposable
    {
        public HumanPoseHandler(Avatar avatar, Transform root) { }
        /// <summary>
        /// Does nothing, so no bone moves, whereas Unity's SetHumanPose writes the pose onto the
        /// avatar's transforms.
        /// </summary>
        public void SetHumanPose(ref HumanPose humanPose) { }
        public void Dispose() { }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 30f;
    }

    public class Animator : Behaviour
    {
        [field: SerializeField] public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        // The humanoid bone map, set from the prefab description.
        [SerializeField] internal Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => _bones[(int)humanBoneId];
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { Manual }

    internal sealed class PlayableNode
    {
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public readonly List<float> Weights = new List<float>();
        public double Time;
        public double Speed = 1;
        public double Duration = double.MaxValue;
        public bool Destroyed;
        public object Data;

        public void SetInputCount(int count)
        {
            while (Inputs.Count < count) { Inputs.Add(null); Weights.Add(0f); }
            if (Inputs.Count > count) { Inputs.RemoveRange(count, Inputs.Count - count); Weights.RemoveRange(count, Weights.Count - count); }
        }
    }

    public struct PlayableHandle
    {
        internal PlayableNode Node;
        internal PlayableHandle(PlayableNode node) => Node = node;
        internal bool IsValid() => Node != null && !Node.Destroyed;
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public struct Playable : IPlayable
    {
        readonly PlayableHandle _handle;
        internal Playable(PlayableHandle handle) => _handle = handle;
        public PlayableHandle GetHandle() => _handle;
    }

    internal sealed class GraphData
    {
        public readonly List<PlayableNode> Nodes = new List<PlayableNode>();
        public bool Playing, Destroyed;
    }

    public struct PlayableGraph
    {
        GraphData _data;

        public static PlayableGraph Create(string name) => new PlayableGraph { _data = new GraphData() };

        internal PlayableHandle NewNode(int inputCount, object data)
        {
            var node = new PlayableNode { Data = data };
            node.SetInputCount(inputCount);
            _data.Nodes.Add(node);
            return new PlayableHandle(node);
        }

        public bool IsValid() => _data != null && !_data.Destroyed;
        /// <summary>
        /// Ignored, because the graph advances only through Evaluate here, while Unity moves a
        /// playing graph each frame unless the mode is Manual.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) { }
        public void Play() => _data.Playing = true;

        public void Evaluate(float deltaTime = 0f)
        {
            // Only adds deltaTime times speed to each node's time, whether the node is destroyed
            // or not and whether Play was called or not; weights, masks and clips pose nothing,
            // unlike Unity's Evaluate, which applies the result to the outputs.
            foreach (var node in _data.Nodes) node.Time += deltaTime * node.Speed;
        }

        public void Destroy()
        {
            foreach (var node in _data.Nodes) node.Destroyed = true;
            _data.Destroyed = true;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            destination.GetHandle().Node.Inputs[destinationInputPort] = source.GetHandle().Node;
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable => input.GetHandle().Node.Inputs[inputPort] = null;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Node.Destroyed = true;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Node.Time = value;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Node.Duration = value;
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Node.Inputs.Count;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Node.Speed = value;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable => playable.GetHandle().Node.SetInputCount(value);
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable =>
            playable.GetHandle().Node.Weights[inputIndex] = weight;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle _handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) =>
            new AnimationClipPlayable { _handle = graph.NewNode(0, clip) };

        public PlayableHandle GetHandle() => _handle;
        /// <summary>
        /// Ignored here, whereas in Unity it turns foot IK on or off for the clip.
        /// </summary>
        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle _handle;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationMixerPlayable { _handle = graph.NewNode(inputCount, null) };

        public PlayableHandle GetHandle() => _handle;
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        PlayableHandle _handle;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationLayerMixerPlayable { _handle = graph.NewNode(inputCount, new AvatarMask[inputCount]) };

        public PlayableHandle GetHandle() => _handle;
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) => ((AvatarMask[])_handle.Node.Data)[layerIndex] = mask;
    }

    public struct AnimationPlayableOutput
    {
        Playable _source;

        /// <summary>
        /// Returns an empty output tied to no graph or animator, so the source set on it drives
        /// nothing, whereas Unity's Create adds an output to the graph that animates the target.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;

        public void SetSourcePlayable<U>(U value) where U : struct, IPlayable => _source = new Playable(value.GetHandle());
    }
}
