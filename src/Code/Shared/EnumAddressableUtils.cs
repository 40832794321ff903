/*
 * Declares the shared types the games use: asset identifiers for loading by name, game, faction,
 * entity and item kinds, input bit flags, slot indices for the climber body, small data carriers,
 * and interfaces. It contains no logic; the pieces connect only through shared values and
 * signatures. For example, GameType is both the value IHasGameType reports and a byte-sized enum.
 * Likewise, the ClimberBodySlots indices follow the same Head, Torso, LeftArm, RightArm, LeftLeg,
 * RightLeg order as each style's block of climber part entries in AddressableName.
 */
using System;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Addressable asset identifiers, grouped by game. Values are explicit and
    /// run 0..156 without gaps.
    /// </summary>
    public enum AddressableName
    {
        /// <summary>
        /// Values are written out explicitly, so moving a line leaves its number unchanged. A new
        /// entry has to be given its own value.
        /// </summary>
        Koth__World                       = 0,
        Halls__World                      = 1,
        Climber__World                    = 2,
        General__Decals__SurfaceMarks     = 3,
        Climber__Pawns__Climber_Core      = 4,
        Climber__Pawns__Climber_Visual    = 5,
        Climber__Parts__Armature          = 6,
        /// <summary>
        /// Each style's six part visuals run in the order Head, Torso, LeftArm, RightArm, LeftLeg,
        /// RightLeg, with a stride of six. Knight starts at 7, Skeleton at 13, Abomination at 19
        /// and XBot at 25. So Knight LeftArm is 7 + ClimberBodySlots.LeftArm (2) = 9.
        /// </summary>
        Climber__Parts__Knight__Head_Visual = 7,
        Climber__Parts__Knight__Torso_Visual = 8,
        Climber__Parts__Knight__LeftArm_Visual = 9,
        Climber__Parts__Knight__RightArm_Visual = 10,
        Climber__Parts__Knight__LeftLeg_Visual = 11,
        Climber__Parts__Knight__RightLeg_Visual = 12,
        Climber__Parts__Skeleton__Head_Visual = 13,
        Climber__Parts__Skeleton__Torso_Visual = 14,
        Climber__Parts__Skeleton__LeftArm_Visual = 15,
        Climber__Parts__Skeleton__RightArm_Visual = 16,
        Climber__Parts__Skeleton__LeftLeg_Visual = 17,
        Climber__Parts__Skeleton__RightLeg_Visual = 18,
        Climber__Parts__Abomination__Head_Visual = 19,
        Climber__Parts__Abomination__Torso_Visual = 20,
        Climber__Parts__Abomination__LeftArm_Visual = 21,
        Climber__Parts__Abomination__RightArm_Visual = 22,
        Climber__Parts__Abomination__LeftLeg_Visual = 23,
        Climber__Parts__Abomination__RightLeg_Visual = 24,
        Climber__Parts__XBot__Head_Visual = 25,
        Climber__Parts__XBot__Torso_Visual = 26,
        Climber__Parts__XBot__LeftArm_Visual = 27,
        Climber__Parts__XBot__RightArm_Visual = 28,
        Climber__Parts__XBot__LeftLeg_Visual = 29,
        Climber__Parts__XBot__RightLeg_Visual = 30,
        /// <summary>
        /// The six core entries, 31 to 36, follow the same body-slot order as the part visuals
        /// above.
        /// </summary>
        Climber__Parts__Cores__Head       = 31,
        Climber__Parts__Cores__Torso      = 32,
        Climber__Parts__Cores__LeftArm    = 33,
        Climber__Parts__Cores__RightArm   = 34,
        Climber__Parts__Cores__LeftLeg    = 35,
        Climber__Parts__Cores__RightLeg   = 36,
        Climber__UI__Hud                  = 37,
        Climber__UI__InventoryPanel__Player = 38,
        /// <summary>
        /// Icons repeat the six-per-style block in body-slot order, starting at 39, 45, 51 and 57.
        /// For example, SkeletonRightLeg is 45 + 5 = 50.
        /// </summary>
        Climber__Items__Icons__KnightHead = 39,
        Climber__Items__Icons__KnightTorso = 40,
        Climber__Items__Icons__KnightLeftArm = 41,
        Climber__Items__Icons__KnightRightArm = 42,
        Climber__Items__Icons__KnightLeftLeg = 43,
        Climber__Items__Icons__KnightRightLeg = 44,
        Climber__Items__Icons__SkeletonHead = 45,
        Climber__Items__Icons__SkeletonTorso = 46,
        Climber__Items__Icons__SkeletonLeftArm = 47,
        Climber__Items__Icons__SkeletonRightArm = 48,
        Climber__Items__Icons__SkeletonLeftLeg = 49,
        Climber__Items__Icons__SkeletonRightLeg = 50,
        Climber__Items__Icons__AbominationHead = 51,
        Climber__Items__Icons__AbominationTorso = 52,
        Climber__Items__Icons__AbominationLeftArm = 53,
        Climber__Items__Icons__AbominationRightArm = 54,
        Climber__Items__Icons__AbominationLeftLeg = 55,
        Climber__Items__Icons__AbominationRightLeg = 56,
        Climber__Items__Icons__XBotHead = 57,
        Climber__Items__Icons__XBotTorso = 58,
        Climber__Items__Icons__XBotLeftArm = 59,
        Climber__Items__Icons__XBotRightArm = 60,
        Climber__Items__Icons__XBotLeftLeg = 61,
        Climber__Items__Icons__XBotRightLeg = 62,
        Climber__Audio__Servo                = 63,
        Climber__Audio__LimbTearingLoop      = 64,
        Climber__Audio__Grip1                = 65,
        Climber__Audio__Grip2                = 66,
        Climber__Audio__Grip3                = 67,
        Climber__Audio__Release1             = 68,
        Climber__Audio__Release2             = 69,
        Climber__Audio__Release3             = 70,
        Koth__UI__Hud                     = 71,
        Koth__UI__Escape                  = 72,
        Koth__UI__Inventory               = 73,
        Koth__UI__InventoryPanel__Player  = 74,
        Koth__UI__InventoryPanel__Chest   = 75,
        Koth__Pawns__Knight_Core          = 76,
        Koth__Pawns__Knight_Visual        = 77,
        Koth__Pawns__Abomination_Core     = 78,
        Koth__Pawns__Abomination_Visual   = 79,
        Koth__Pawns__Seagull_Core         = 80,
        Koth__Pawns__Seagull_Visual       = 81,
        Koth__Pawns__Beholder_Core        = 82,
        Koth__Pawns__Beholder_Visual      = 83,
        Koth__Pawns__Skeleton_Core        = 84,
        Koth__Pawns__Skeleton_Visual      = 85,
        Koth__Pawns__TestDummy_Core       = 86,
        Koth__Pawns__TestDummy_Visual     = 87,
        Koth__Items__TestWand_Core        = 88,
        Koth__Items__TestWand_Visual      = 89,
        Koth__Items__Shotgun_Core         = 90,
        Koth__Items__Shotgun_Visual       = 91,
        Koth__Items__Bag_Core             = 92,
        Koth__Items__Bag_Visual           = 93,
        Koth__Items__TreasureChest_Core   = 94,
        Koth__Items__TreasureChest_Visual = 95,
        Koth__Items__Icons__Shotgun       = 96,
        Koth__Items__Icons__Wand          = 97,
        Koth__Items__Icons__HealthPotion  = 98,
        Koth__Projectiles__Bullet         = 99,
        Koth__Projectiles__TestSpell      = 100,
        Koth__Audio__Footsteps__Player__tile1 = 101,
        Koth__Audio__Footsteps__Player__tile2 = 102,
        Koth__Audio__Footsteps__Player__tile3 = 103,
        Koth__Audio__Footsteps__Player__tile4 = 104,
        Koth__Audio__Jumps__Jump1         = 105,
        Koth__Audio__Jumps__Jump2         = 106,
        Koth__Audio__Jumps__Jump3         = 107,
        Koth__Audio__Jumps__Jump4         = 108,
        Koth__Audio__Jumps__Jump5         = 109,
        Koth__Audio__Rolls__Roll          = 110,
        Koth__Audio__Deaths__Death        = 111,
        Koth__Audio__Music__Waiting5      = 112,
        Koth__Audio__Music__EscapeMatch   = 113,
        Koth__Audio__Music__CircusKid     = 114,
        Koth__Audio__Music__Mountain      = 115,
        Koth__Audio__Music__ScryingMyOrbRn = 116,
        Koth__Audio__Music__LowHealth    = 117,
        Koth__Objects__Radio              = 118,
        Koth__Audio__Impacts__Flesh1          = 119,
        Koth__Audio__Impacts__Flesh2          = 120,
        Koth__Audio__Impacts__Flesh3          = 121,
        Koth__Audio__Impacts__Flesh4          = 122,
        Koth__Audio__Impacts__Flesh5          = 123,
        Koth__Audio__Impacts__Soft1           = 124,
        Koth__Audio__Impacts__Soft2           = 125,
        Koth__Audio__Impacts__Medium1         = 126,
        Koth__Audio__Impacts__Medium2         = 127,
        Koth__Audio__Impacts__Hard1           = 128,
        Koth__Audio__Impacts__Hard2           = 129,
        Koth__Audio__Guns__Shotgun__Fire      = 130,
        Koth__Audio__Magic__Wand__Fire        = 131,
        Koth__Audio__Magic__Wand__Hit1        = 132,
        Koth__Audio__Magic__Wand__Hit2        = 133,
        Koth__Audio__Magic__Wand__Hit3        = 134,
        Koth__Audio__Magic__Wand__Hit4        = 135,
        Koth__Audio__Dreamscape               = 136,
        Koth__Audio__Meta__ItemSwitch         = 137,
        Koth__Audio__Meta__PlayerConnect      = 138,
        Koth__Audio__Meta__PlayerDisconnect   = 139,
        Koth__Audio__Seagull__Hit1 = 140,
        Koth__Audio__Seagull__Hit3 = 141,
        Koth__Audio__Seagull__Hit4 = 142,
        Koth__Audio__Seagull__Hit5 = 143,
        Koth__Audio__Seagull__Ambient1 = 144,
        Koth__Audio__Seagull__Ambient5 = 145,
        Koth__Audio__Seagull__Ambient6 = 146,
        Koth__Audio__Seagull__Death1 = 147,
        Koth__Audio__Seagull__Death3 = 148,
        Koth__Audio__Beholder__Hurt1 = 149,
        Koth__Audio__Beholder__Hurt2 = 150,
        Koth__Audio__Beholder__Hurt3 = 151,
        Koth__Audio__Beholder__Collide1              = 152,
        Koth__Audio__Beholder__Collide2              = 153,
        Koth__Audio__Beholder__Collide3              = 154,
        Koth__Audio__Beholder__Ambience              = 155,
        Koth__Audio__Beholder__Death                 = 156,
        /// <summary>
        /// None comes directly after the last asset value, 156. It therefore lies outside the
        /// 0..156 range the summary describes.
        /// </summary>
        None                                         = 157,
    }

    /// <summary>
    /// No values are given, so Sfx, Music and Voice get the implicit values 0, 1 and 2 in
    /// declaration order.
    /// </summary>
    public enum AudioCategory
    {
        Sfx,
        Music,
        Voice,
    }

    /// <summary>
    /// Body slot indices of a climber pawn, and where the hotbar and the main
    /// inventory begin.
    /// </summary>
    public static class ClimberBodySlots
    {
        /// <summary>
        /// Indices 0 to 5 name the six body slots, and Count (6) is their total. The hotbar starts
        /// right after them at 6 and runs up to MainStart. That gives MainStart - HotbarStart = 12
        /// - 6 = 6 hotbar slots, indices 6 to 11.
        /// </summary>
        public const int Head     = 0;
        public const int Torso    = 1;
        public const int LeftArm  = 2;
        public const int RightArm = 3;
        public const int LeftLeg  = 4;
        public const int RightLeg = 5;
        public const int Count            = 6;
        public const int HotbarStart      = 6;
        public const int MainStart        = 12;
    }

    /// <summary>The inventory slot to equip.</summary>
    public struct EquipSlot
    {
        /// <summary>
        /// A byte holds indices 0 to 255, which limits how far into an inventory this struct can
        /// point.
        /// </summary>
        public byte slotIndex;
    }

    public interface IExternalInventoryProvider
    {
        EntitySharedReference InventoryRef { get; }
    }

    public enum CursorUnlockFlag
    {
        /// <summary>
        /// Each member is a single bit, so several reasons can be combined with bitwise OR; for
        /// example, InventoryMenu | EscapeMenu = 6. The type has no Flags attribute, and the empty
        /// combination, 0, has no named member.
        /// </summary>
        MainMenu = 1 << 0,
        InventoryMenu = 1 << 1,
        EscapeMenu = 1 << 2,
    }

    public interface IRagdollSpawner
    {
        EntitySharedReference SpawnRagdoll();
    }

    public struct GripAlignmentResult
    {
        public Vector3 localPosition;
        public Quaternion localRotation;
    }

    /// <summary>
    /// An audio source used for voice playback, with its low-pass filter and the
    /// object that owns it.
    /// </summary>
    public struct GhostSource
    {
        /// <summary>
        /// Owner is typed as object, so any reference type can be recorded as the holder of this
        /// source and filter pair.
        /// </summary>
        public AudioSource Source;
        public AudioLowPassFilter Filter;
        public object Owner;
    }

    /// <summary>
    /// The byte underlying type limits the enum to 256 values and keeps each stored value one byte
    /// wide.
    /// </summary>
    public enum DamageType : byte
    {
        Normal = 0,
        Burn = 1,
        Freeze = 2,
    }

    public struct FireAction
    {
        public Vector2 look;
        public float aimDistance;
    }

    public enum Faction : byte
    {
        Players = 0,
        Monsters = 1,
    }
    /// <summary>
    /// Values are explicit and match the order of the game groups in AddressableName: Koth, Halls,
    /// Climber.
    /// </summary>
    public enum GameType : byte
    {
        Koth = 0,
        Halls = 1,
        Climber = 2,
    }

    public interface IHasGameType
    {
        GameType Game { get; }
    }

    /// <summary>
    /// ushort allows up to 65536 entity kinds. Values 0 to 29 are assigned explicitly and
    /// consecutively.
    /// </summary>
    public enum GameEntities : ushort
    {
        Knight = 0,
        PlayerController = 1,
        BotController = 2,
        Physics = 3,
        HeldItem = 4,
        ShotgunProjectile = 5,
        TestWandProjectile = 6,
        ProjectileLagCompensationBatcher = 7,
        RigidbodyCube = 8,
        Abomination = 9,
        HumanoidRagdoll = 10,
        Inventory = 11,
        DroppedItem = 12,
        Chest = 13,
        InventoryAccessManager = 14,
        HallsPlayer = 15,
        Portal = 16,
        Seagull = 17,
        FlyingNpcController = 18,
        Beholder = 19,
        Skeleton = 20,
        TestDummy = 21,
        ClimberPlayer = 22,
        Radio = 23,
        ModularCentipede = 24,
        ModularCentipedeController = 25,
        ClimberLimbSwing = 26,
        ModularRagdoll = 27,
        Observer = 28,
        SwapPresentation = 29,
    }

    /// <summary>
    /// With FlagsAttribute, ToString lists each set flag by name. For example, Forward | Jump = 2 +
    /// 16 = 18 prints as both names.
    /// </summary>
    [FlagsAttribute] public enum GameKeys
    {
        None = 0,
        Left = 1 << 0,
        Forward = 1 << 1,
        Right = 1 << 2,
        Back = 1 << 3,
        Jump = 1 << 4,
        Fire = 1 << 5,
        Item1 = 1 << 6,
        Item2 = 1 << 7,
        Item3 = 1 << 8,
        Item4 = 1 << 9,
        Interact = 1 << 10,
        InventoryOpen = 1 << 11,
        Dash = 1 << 12,
        Present = 1 << 13,
        AltLook = 1 << 14,
        Crouch = 1 << 15,
        Noclip = 1 << 16,
        /// <summary>
        /// The bits are not grouped by meaning: Item1 to Item4 take bits 6 to 9, while Item5 and
        /// Item6 take bits 20 and 21. A mask built from a contiguous bit range over Item1 to Item4
        /// therefore excludes Item5 and Item6.
        /// </summary>
        GripLeftHand = 1 << 17,
        GripRightHand = 1 << 18,
        DebugCyclePawn = 1 << 19,
        Item5 = 1 << 20,
        Item6 = 1 << 21,
    }

    public enum HeldItemType : byte
    {
        None = 0,
        TestWand = 1,
        Shotgun = 2,
        // Climber limbs, one block of ten per character style.
        ClimberKnightLeftArm = 10,
        ClimberKnightRightArm = 11,
        ClimberKnightLeftLeg = 12,
        ClimberKnightRightLeg = 13,
        ClimberSkeletonLeftArm = 20,
        ClimberSkeletonRightArm = 21,
        ClimberSkeletonLeftLeg = 22,
        ClimberSkeletonRightLeg = 23,
        ClimberAbominationLeftArm = 30,
        ClimberAbominationRightArm = 31,
        ClimberAbominationLeftLeg = 32,
        ClimberAbominationRightLeg = 33,
        ClimberXBotLeftArm = 40,
        ClimberXBotRightArm = 41,
        ClimberXBotLeftLeg = 42,
        ClimberXBotRightLeg = 43,
    }

    public enum HitClassification
    {
        NotHurtbox,
        OwnerHurtbox,
        NonOwnerHurtbox
    }

    public interface ICollisionListener
    {
        void OnEntityCollision(Collision collision);
    }

    /// <summary>
    /// The setters come in pairs with matching Clear methods: SetItemClips with ClearItemClips,
    /// SetItemAnimationDriver with ClearItemAnimationDriver, and SetSecondaryGripTarget with
    /// ClearSecondaryGripTarget.
    /// </summary>
    public interface IHeldItemRig
    {
        Transform HolderTransform { get; }
        void SetHeldItemLocalTransform(Transform heldItemTransform, Vector3 authoredScale);

        /// <summary>
        /// fireClips is an array, so one call can supply several fire animations alongside the
        /// single idle and reload clips. stanceYawDegrees is an angle in degrees.
        /// </summary>
        void SetItemClips(
            AnimationClip idleClip,
            AnimationClip[] fireClips,
            AnimationClip reloadClip,
            float stanceYawDegrees);

        void ClearItemClips();

        void SetItemAnimationDriver(ItemAnimationDriver driver);
        void ClearItemAnimationDriver();
        void SetSecondaryGripTarget(Transform target);
        void ClearSecondaryGripTarget();
    }

    public interface IHurtboxParent
    {
        /// <summary>
        /// damage is a ushort, so it ranges from 0 to 65535. The optional vectors default to the
        /// zero vector, so an omitted hit direction or point arrives with the same value as a real
        /// one at the origin. hitCollider defaults to null.
        /// </summary>
        void ModifyHealth(
            ushort damage,
            DamageType damageType,
            PredictableEntityLogic damageSource,
            Vector3 hitDirection = default,
            Vector3 hitPoint = default,
            Collider hitCollider = null);

        SoundEffect GetHurtSoundEffect();
    }

    public interface IInteractable
    {
        void Interact(BasePlayablePawnLogic interactor);
    }

    [FlagsAttribute]
    public enum HumanoidAppendages : byte
    {
        /// <summary>
        /// All is the OR of the five single-bit members: 1 + 2 + 4 + 8 + 16 = 31. It fits in the
        /// byte underlying type with three bits to spare.
        /// </summary>
        None = 0,
        Head = 1 << 0,
        LeftArm = 1 << 1,
        RightArm = 1 << 2,
        LeftLeg = 1 << 3,
        RightLeg = 1 << 4,
        All = Head | LeftArm | RightArm | LeftLeg | RightLeg,
    }

    /// <summary>
    /// Humanoid bone roles; <see cref="Count"/> is the number of roles.
    /// </summary>
    public enum HumanoidBone
    {
        Hips,
        Spine,
        Head,
        LeftUpperArm,
        LeftLowerArm,
        RightUpperArm,
        RightLowerArm,
        LeftUpperLeg,
        LeftLowerLeg,
        RightUpperLeg,
        RightLowerLeg,
        /// <summary>
        /// Count follows the last role, so it equals the number of roles (11) and can size an array
        /// indexed by HumanoidBone.
        /// </summary>
        Count,
    }

    public interface ISyncedScale
    {
        Vector3 Scale { get; set; }
    }

    /// <summary>
    /// Position can be written, while InterpolatedPosition is read-only. The same split appears in
    /// ISyncedRotation.
    /// </summary>
    public interface ISyncedPosition
    {
        Vector3 Position { get; set; }
        Vector3 InterpolatedPosition { get; }
    }

    public interface ISyncedRotation
    {
        Quaternion Rotation { get; set; }
        Quaternion InterpolatedRotation { get; }
    }

    public interface ISyncedPhysicsBody
    {
        void PreSimulate();
        void PostSimulate();
    }

    /// <summary>
    /// The duration of one frame in seconds is FrameSamples divided by SampleRate; for example, 960
    /// samples at 48000 Hz gives 0.02 s. Encode writes into a caller-supplied byte array, and
    /// MaxEncodedBytes is the size to allocate for it.
    /// </summary>
    public interface IVoiceCodec
    {
        int FrameSamples { get; }
        int SampleRate { get; }
        int MaxEncodedBytes { get; }
        int Encode(short[] pcm, byte[] dst);
        /// <summary>
        /// Taking a ReadOnlySpan lets callers decode a slice of a larger buffer without copying it
        /// out first. PCM samples are 16-bit signed shorts, both on the way in to Encode and on the
        /// way out of Decode.
        /// </summary>
        int Decode(ReadOnlySpan<byte> src, short[] dst);
    }

    /// <summary>
    /// World-space position any game can expose, so shared systems can ask
    /// where something is without knowing which game it belongs to.
    /// </summary>
    public interface IWorldPositioned
    {
        Vector3 WorldPosition { get; }
    }
}
