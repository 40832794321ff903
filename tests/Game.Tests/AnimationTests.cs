/*
 * Drives PawnAnimator on an instantiated Knight core. The constructor reads the animator's private
 * locomotion set and clip list by reflection and gives the clips non-zero lengths. Each test
 * builds PawnAnimationInput values with Input, runs CalculateAnimation, and checks the full-body
 * layer and hip state with AssertPose and AssertHip; Dispose sets the lengths back to zero and
 * destroys the instance. Two further tests check that ApplyAnimation keeps a held item seated on
 * the right fist, and that SkinnedMeshRebinder moves renderer bones onto a skeleton by name.
 * Expected clip times are worked from the clips' own lengths, so they hold whatever order
 * reflection visits the fields in.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Code.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so every test starts
    /// from a freshly instantiated Knight with freshly set clip lengths.
    /// </summary>
    public class AnimationTests : IDisposable
    {
        /// <summary>
        /// Its square, 16, is passed as maxHorizontalSpeedSquared, and the expected walk weights
        /// are worked from the squared speed against it.
        /// </summary>
        private const float MaxSpeed = 4f;
        private readonly PawnAnimator _animator;
        private readonly HumanoidLocomotionSet _set;
        /// <summary>
        /// The animator's private clip list; AnimationContribution.clipIndex indexes into it, which
        /// is how AssertPose maps contributions back to clips.
        /// </summary>
        private readonly List<AnimationClip> _clips;

        // The Knight's shipped core; its placeholder clips get lengths while the test runs.
        public AnimationTests()
        {
            _animator = AddressableCache.InstantiateAssetSync(AddressableName.Koth__Pawns__Knight_Core, null).GetComponent<PawnAnimator>();
            // Reads the private field _locomotionSet; if that field is renamed, GetField returns
            // null and construction throws, which fails every test in the class.
            _set = (HumanoidLocomotionSet)typeof(PawnAnimator).GetField("_locomotionSet", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_animator);
            // The += runs before each assignment, so the lengths go 1.3, 1.4, 1.5 and so on. Clips
            // that keep these values all differ in length, so a time wrapped by the wrong clip's
            // length would not match.
            float length = 1.2f;
            foreach (AnimationClip clip in Clips(_set))
                clip.length = length += 0.1f;
            // Idle and ground dash are then fixed at 2 s and the four air dash clips at 0.5 s,
            // because the expected times and dash durations below are worked from these values
            // (idle 5 % 2 = 1; the 20/30 s lead-in of a 2 s dash).
            _set.idleClip.length = 2f;
            _set.groundDashClip.length = 2f;
            _set.airDashForwardClip.length = _set.airDashBackClip.length = 0.5f;
            _set.airDashLeftClip.length = _set.airDashRightClip.length = 0.5f;
            // Like _locomotionSet, this field is read by name, so renaming it breaks the
            // constructor.
            _clips = (List<AnimationClip>)typeof(PawnAnimator).GetField("_clips", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_animator);
        }

        /// <summary>
        /// Yields every public field of HumanoidLocomotionSet cast to AnimationClip, in reflection
        /// order. A public field of another type throws InvalidCastException here, and a null clip
        /// throws when the caller sets its length.
        /// </summary>
        private static IEnumerable<AnimationClip> Clips(HumanoidLocomotionSet set)
        {
            foreach (FieldInfo field in typeof(HumanoidLocomotionSet).GetFields())
                yield return (AnimationClip)field.GetValue(set);
        }

        public void Dispose()
        {
            foreach (AnimationClip clip in Clips(_set))
                clip.length = 0f;
            Object.DestroyImmediate(_animator.gameObject);
        }

        /// <summary>
        /// Builds a grounded input with look (lookYaw, 10) and a horizontal velocity of the given
        /// speed, rotated moveYaw degrees about up from +z (0 is +z, 90 is +x). It also sets tick
        /// 100 and a horizontal distance of 10, from which the expected idle and walk times are
        /// worked.
        /// </summary>
        private static PawnAnimationInput Input(float lookYaw, float moveYaw, float speed) => new PawnAnimationInput
        {
            isGrounded = true,
            look = new Vector2(lookYaw, 10f),
            velocity = Quaternion.Euler(0f, moveYaw, 0f) * Vector3.forward * speed,
            maxHorizontalSpeedSquared = MaxSpeed * MaxSpeed,
            currentTick = 100f,
            cumulativeHorizontalMovement = 10f,
            itemFireElapsed = -1f,
        };

        // The full-body layer is exactly these clips at these weights and clip times.
        private void AssertPose(PawnAnimationState state, params (AnimationClip clip, float weight, float time)[] expected)
        {
            // Only layer 0 is checked, and contributions at or below 1e-4 weight are skipped, so
            // vanishing blend leftovers don't count. Dictionary.Add throws if a clip appears
            // twice, so splitting one clip into two contributions fails as well.
            var got = new Dictionary<AnimationClip, (float weight, float time)>();
            foreach (AnimationContribution c in state.layers[0])
                if (c.weight > 1e-4f)
                    got.Add(_clips[c.clipIndex], (c.weight, c.time));
            // The count check makes an extra clip fail, not only a missing one. Weight and time
            // must each match within 1e-3.
            Assert.Equal(expected.Length, got.Count);
            foreach (var (clip, weight, time) in expected)
            {
                Assert.True(got.TryGetValue(clip, out var g), $"{clip.name} missing");
                Assert.True(Mathf.Abs(g.weight - weight) < 1e-3f, $"{clip.name} weight {g.weight}, expected {weight}");
                Assert.True(Mathf.Abs(g.time - time) < 1e-3f, $"{clip.name} time {g.time}, expected {time}");
            }
        }

        private static void AssertHip(PawnAnimationState state, float? offset, float weight)
        {
            // A null expected offset requires hipYawOffset to be unset, not zero. The offset is
            // compared within 0.01 and the weight within 0.001.
            Assert.Equal(offset.HasValue, state.hipYawOffset.HasValue);
            if (offset.HasValue)
                Assert.True(Mathf.Abs(state.hipYawOffset.Value - offset.Value) < 1e-2f, $"hip yaw {state.hipYawOffset}");
            Assert.True(Mathf.Abs(state.hipRotationWeight - weight) < 1e-3f);
        }

        [Fact]
        public void GroundedLocomotionBlendsIdleAndWalkBySpeedAndWalkClipsByDirectionFromTheLook()
        {
            HumanoidLocomotionSet s = _set;
            // Walk clips are timed from the distance of 10: 10 × 0.26500002 = 2.65 at rate 1, or
            // 5.565 at the crouch rate 2.1, then wrapped by the clip's length; with a 1.5 s clip,
            // 2.65 gives 1.15.
            float walkTime(AnimationClip clip, float rate = 1f) => 10f * 0.26500002f * rate % clip.length;

            // Standing still gives idle alone at weight 1, at time 5 wrapped by its 2 s length to
            // 1, with no hip offset and zero hip weight.
            AssertPose(_animator.CalculateAnimation(Input(90f, 0f, 0f)), (s.idleClip, 1f, 5f % 2f));
            AssertHip(_animator.CalculateAnimation(Input(90f, 0f, 0f)), null, 0f);

            // Half speed is a quarter of the squared top speed; moving along the look yaw is forward.
            PawnAnimationState state = _animator.CalculateAnimation(Input(90f, 90f, MaxSpeed / 2f));
            // The 0.75 left over from the walk's 0.25 goes to idle at time 1, and the hip weight
            // follows the same 0.25. While moving along the look, aimAngles keep the look's 10
            // with a zero first component.
            AssertPose(state, (s.walkForwardClip, 0.25f, walkTime(s.walkForwardClip)), (s.idleClip, 0.75f, 1f));
            AssertHip(state, 0f, 0.25f);
            Assert.Equal(new Vector2(0f, 10f), state.aimAngles);

            // 60° right of the look: halfway from forward to the right clip; the hips turn by what the 45° target leaves.
            state = _animator.CalculateAnimation(Input(90f, 150f, MaxSpeed));
            AssertPose(state, (s.walkForwardClip, 0.5f, walkTime(s.walkForwardClip)), (s.walkRightClip, 0.5f, walkTime(s.walkRightClip)));
            // The offset 15 is 60 − 45, and full speed gives full hip weight.
            AssertHip(state, 15f, 1f);

            // Square to the left of the look: the left clip alone, hips on the side centre.
            state = _animator.CalculateAnimation(Input(90f, 0f, MaxSpeed));
            // A moveYaw of 0 against a look of 90 is 90° to the left, so walkLeft alone remains.
            AssertPose(state, (s.walkLeftClip, 1f, walkTime(s.walkLeftClip)));
            AssertHip(state, 0f, 1f);

            // Crouching 120° right: the crouch clips, halfway from side to back, played faster.
            PawnAnimationInput crouch = Input(90f, 210f, MaxSpeed);
            crouch.isCrouching = true;
            state = _animator.CalculateAnimation(crouch);
            // Rate 2.1 puts the crouch clips at 5.565 wrapped by their lengths. The hip offset −15
            // matches 120 against the 135° midpoint of side and back, just as 15 was 60 against
            // 45.
            AssertPose(state, (s.crouchWalkRightClip, 0.5f, walkTime(s.crouchWalkRightClip, 2.1f)),
                (s.crouchWalkBackClip, 0.5f, walkTime(s.crouchWalkBackClip, 2.1f)));
            AssertHip(state, -15f, 1f);
            crouch.velocity = Vector3.zero;
            // With zero velocity the crouch idle clip alone plays, on the same 5 s clock as idle.
            AssertPose(_animator.CalculateAnimation(crouch), (s.crouchIdleClip, 1f, 5f % s.crouchIdleClip.length));

            PawnAnimationInput slide = Input(90f, 90f, MaxSpeed);
            slide.isSliding = true;
            // Sliding replaces the walk blend with slideClip alone, even at full speed.
            AssertPose(_animator.CalculateAnimation(slide), (s.slideClip, 1f, 5f % s.slideClip.length));
        }

        [Fact]
        public void JumpFallDashAndNoclipHandTheBodyOverFromLocomotion()
        {
            HumanoidLocomotionSet s = _set;

            // A jump leans into the fall over its first second; a walk off a ledge blends the walk into the fall.
            PawnAnimationInput air = Input(90f, 90f, MaxSpeed);
            air.isGrounded = false;
            air.isJumping = true;
            air.timeSinceGrounded = 0.25f;
            PawnAnimationState state = _animator.CalculateAnimation(air);
            // Jumping 0.25 s after leaving the ground gives fall 0.25 and jump 0.75, with the jump
            // clip at 0.4; in the air there is no hip offset and zero hip weight.
            AssertPose(state, (s.fallClip, 0.25f, 0.25f), (s.jumpClip, 0.75f, 0.4f));
            AssertHip(state, null, 0f);
            air.timeSinceGrounded = 1.5f;
            // After 1.5 s the jump is gone, and fall plays alone, wrapped by its own length.
            AssertPose(_animator.CalculateAnimation(air), (s.fallClip, 1f, 1.5f % s.fallClip.length));
            air.isJumping = false;
            air.timeSinceGrounded = 0.5f;
            // Without a jump, half a second off a ledge splits fall and forward walk evenly, and
            // the walk is still timed from distance.
            AssertPose(_animator.CalculateAnimation(air), (s.fallClip, 0.5f, 0.5f),
                (s.walkForwardClip, 0.5f, 10f * 0.26500002f % s.walkForwardClip.length));

            // The ground dash skips its 20-frame lead-in, plays at double speed with no aim, then fades into locomotion.
            PawnAnimationInput dash = Input(90f, 90f, 0f);
            dash.isDashing = dash.dashIsGrounded = true;
            dash.dashElapsed = 0.1f;
            state = _animator.CalculateAnimation(dash);
            // The lead-in is 20/30 ≈ 0.667 s; 0.1 s elapsed at double speed adds 0.2, so the clip
            // is at 0.867. Aim and head aim are null while the dash plays.
            AssertPose(state, (s.groundDashClip, 1f, 20f / 30f + 0.2f));
            Assert.Null(state.aimAngles);
            Assert.Null(state.headAim);
            // played is the real time needed for the rest of the 2 s clip at double speed: (2 −
            // 0.667) / 2 ≈ 0.667 s. The duration is that plus 0.1 s, rounded up to whole ticks.
            float played = (2f - 20f / 30f) / 2f;
            Assert.Equal(Mathf.CeilToInt((played + 0.1f) / NetworkGeneral.SecondsPerTick), _animator.GetDashDurationTicks(true));
            dash.dashElapsed = played + 0.05f;
            // At 0.05 s past the clip's end, half of that extra 0.1 s, dash and idle share the
            // body evenly and the dash clip holds its end time 2.
            AssertPose(_animator.CalculateAnimation(dash), (s.groundDashClip, 0.5f, 2f), (s.idleClip, 0.5f, 1f));

            // An air dash 45° right of the look blends the forward and right dash clips.
            PawnAnimationInput airDash = Input(90f, 0f, 0f);
            airDash.isGrounded = false;
            airDash.isDashing = true;
            airDash.dashElapsed = 0.1f;
            // A dash at yaw 135 against a look of 90 is 45° right. The air dash clips play at
            // normal speed (time 0.1) and, unlike the ground dash, leave aimAngles set.
            airDash.dashDirection = Quaternion.Euler(0f, 135f, 0f) * Vector3.forward;
            state = _animator.CalculateAnimation(airDash);
            AssertPose(state, (s.airDashForwardClip, 0.5f, 0.1f), (s.airDashRightClip, 0.5f, 0.1f));
            Assert.Equal(new Vector2(0f, 10f), state.aimAngles);
            // 0.6 matches the 0.5 s air dash clips plus the same 0.1 s the ground dash adds.
            Assert.Equal(Mathf.CeilToInt(0.6f / NetworkGeneral.SecondsPerTick), _animator.GetDashDurationTicks(false));

            // Noclip overrides every other state.
            airDash.isNoclip = true;
            // isNoclip is set on top of an active air dash and still yields noclipClip alone, on
            // the 5 s clock.
            AssertPose(_animator.CalculateAnimation(airDash), (s.noclipClip, 1f, 5f % s.noclipClip.length));
        }

        [Fact]
        public void HeldItemSitsOnItsGripPointInTheRightFistAtItsAuthoredScaleEveryPose()
        {
            IHeldItemRig rig = _animator;
            Transform fist = rig.HolderTransform;
            Transform hand = _animator.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
            // The fist must be a direct child of the humanoid right-hand bone, so moving or
            // scaling the hand carries the fist with it.
            Assert.Same(hand, fist.parent);
            Transform item = AddressableCache.InstantiateAssetSync(AddressableName.Koth__Items__Shotgun_Core, fist).transform;
            // The GripPoint child of the spawned shotgun is the point that has to land on the
            // fist.
            Transform grip = item.GetComponentInChildren<GripPoint>().transform;
            var authored = new Vector3(0.5f, 1f, 1.5f);

            rig.SetHeldItemLocalTransform(item, authored);
            void AssertSeated()
            {
                // Seated means the grip's world position is within 1e-4 and its rotation within
                // 0.05 degrees of the fist's, and the item's world scale, not its local scale,
                // equals the authored scale.
                Assert.True(Vector3.Distance(fist.position, grip.position) < 1e-4f);
                Assert.True(Quaternion.Angle(fist.rotation, grip.rotation) < 0.05f);
                Assert.True(Vector3.Distance(authored, item.lossyScale) < 1e-4f);
            }
            AssertSeated();

            // Each applied pose seats it again, whatever moved it or rescaled the hand.
            item.localPosition = Vector3.one;
            item.localRotation = Quaternion.Euler(5f, 6f, 7f);
            // After the item is moved locally and the hand is scaled by 4, the item stays off the
            // fist and at four times its scale unless ApplyAnimation sets its local transform
            // again.
            hand.localScale = Vector3.one * 4f;
            _animator.ApplyAnimation(_animator.CalculateAnimation(Input(0f, 0f, 0f)));
            AssertSeated();

            // Once the rig lets go of it, the pose no longer touches it.
            rig.SetHeldItemLocalTransform(null, Vector3.one);
            // Assert.Equal compares Vector3 through the exact Equals, not the tolerant ==, so any
            // write to the position would fail this check.
            item.localPosition = Vector3.one;
            _animator.ApplyAnimation(_animator.CalculateAnimation(Input(0f, 0f, 0f)));
            Assert.Equal(Vector3.one, item.localPosition);
        }

        [Fact]
        public void SkinnedMeshesRebindToTheSkeletonsBonesByName()
        {
            static Transform Child(Transform parent, string name)
            {
                // Passing false to SetParent keeps the new object's local values as created.
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                return t;
            }

            // The core's skeleton, then the loaded visual under it carrying its own copy of the bones.
            var core = new GameObject("Core").transform;
            // Two hierarchies with the same bone names: the core has Hips and Spine, and the
            // visual has its own Hips and Spine plus a Tail the core lacks.
            Transform hips = Child(Child(core, "Armature"), "Hips");
            Transform spine = Child(hips, "Spine");
            Transform visual = Child(core, "Visual");
            Transform ownHips = Child(Child(visual, "Armature"), "Hips");
            Transform ownSpine = Child(ownHips, "Spine");
            Transform tail = Child(ownSpine, "Tail");

            // body has no VisualBoneMap entry, so it is rebound by the names of its current bones.
            // hat has an entry whose stored names replace its one-bone array.
            var body = Child(visual, "Body").gameObject.AddComponent<SkinnedMeshRenderer>();
            body.bones = new[] { ownHips, ownSpine, tail, null };
            body.rootBone = ownHips;
            var hat = Child(visual, "Hat").gameObject.AddComponent<SkinnedMeshRenderer>();
            hat.bones = new[] { ownHips };
            visual.gameObject.AddComponent<VisualBoneMap>().rendererData = new[]
            {
                new VisualBoneMap.RendererBoneData { renderer = hat, boneNames = new[] { "Spine", "Missing" }, rootBoneName = "Hips" },
            };

            SkinnedMeshRebinder.RebindToSkeleton(visual.gameObject, core);

            // Same-named bones move onto the core's skeleton, Tail, with no match there, keeps the
            // visual's own transform, and the null slot stays null.
            Assert.Equal(new[] { hips, spine, tail, null }, body.bones);
            Assert.Same(hips, body.rootBone);
            // hat's array becomes two entries long, one per stored name, with null for "Missing",
            // and its root comes from rootBoneName.
            Assert.Equal(new[] { spine, null }, hat.bones);
            Assert.Same(hips, hat.rootBone);
            // Destroying the core also destroys the visual built under it.
            Object.DestroyImmediate(core.gameObject);
        }
    }
}
