using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Code.Shared
{
    /// <summary>NPC animator that loops an animation clip and scales its speed with velocity.</summary>
    [RequireComponent(typeof(Animator))]
    public class BeholderAnimator : NpcAnimator
    {
        [SerializeField] private AnimationClip _fly;

        /// <summary>
        /// Playback rate is 0.75 plus 0.15 per metre per second of speed. At rest it plays at
        /// 0.75x, and at 5 m/s it plays at 0.75 + 0.75 = 1.5x.
        /// </summary>
        private const float SpeedAtRest = 0.75f;
        private const float SpeedPerMps = 0.15f;

        private AnimationClipPlayable _flyPlayable;

        protected override void Build()
        {
            _flyPlayable = AnimationClipPlayable.Create(_graph, _fly);
            // Build runs once per graph from NpcAnimator.Drive, so this output and playable live
            // exactly as long as that graph.
            AnimationPlayableOutput.Create(_graph, "Beholder", GetComponent<Animator>()).SetSourcePlayable(_flyPlayable);
        }

        protected override void OnDrive(Vector3 velocity, Vector2 look, float deltaTime)
        {
            // Faster flapping when it moves fast.
            _flyPlayable.SetSpeed(SpeedAtRest + velocity.magnitude * SpeedPerMps);
        }
    }
}
