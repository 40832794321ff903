/*
 * Interactable radio prop that plays synced music on clients. Each interaction advances a synced
 * track index, which clients read to choose the track, and the playback position comes from the
 * shared entity tick so listeners hear the same point in the song. The game it belongs to is
 * synced as well and picks the audio mixer group for the music.
 */
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using UnityEngine;

namespace Code.Shared
{
    public class RadioEntity : BaseStaticPropEntity, IInteractable
    {
        private const float Volume = 1f;
        /// <summary>
        /// Used as the audio max distance; with linear rolloff the music fades to silence at 25
        /// units.
        /// </summary>
        private const float RangeMetersPerVolume = 25f;

        private SyncVar<byte> _trackIndex;
        /// <summary>
        /// The game is packed into a byte for syncing and cast back in Game.
        /// </summary>
        private SyncVar<byte> _game;

        public override GameType Game => (GameType)_game.Value;

        public RadioEntity(EntityParams entityParams) : base(entityParams)
        {
        }

        protected override AddressableName CoreAsset => AddressableName.Koth__Objects__Radio;
        protected override AddressableName VisualAsset => AddressableName.Koth__World;

        // Places the prop and records which game's world it belongs to.
        public void Initialize(Vector3 position, Quaternion rotation, Vector3 scale, GameType game)
        {
            Initialize(position, rotation, scale);
            _game.Value = (byte)game;
        }

        protected override void ConfigureRoot(GameObject root)
        {
            root.layer = LayerMask.NameToLayer(GameObjectLayers.Interactable);
            root.AddComponent<InteractableLink>().Interactable = this;
        }

        protected override void OnConstructed()
        {
            base.OnConstructed();

            int interactableLayer = LayerMask.NameToLayer(GameObjectLayers.Interactable);
            // Runs on server and client alike: each mesh under the core object gets a box collider
            // fitted to its mesh bounds on the Interactable layer, so the visible parts can be hit
            // as interactables.
            foreach (MeshFilter meshFilter in CoreObject.GetComponentsInChildren<MeshFilter>())
            {
                meshFilter.gameObject.layer = interactableLayer;
                BoxCollider box = meshFilter.gameObject.AddComponent<BoxCollider>();
                box.center = meshFilter.sharedMesh.bounds.center;
                box.size = meshFilter.sharedMesh.bounds.size;
            }

            // Music only plays on clients.
            if (!EntityManager.IsClient) return;
            // Fully 3D with no doppler effect, at full volume within 2 units.
            AudioSource music = _unityObject.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.volume = Volume;
            music.spatialBlend = 1f;
            music.dopplerLevel = 0f;
            music.minDistance = 2f;
            music.maxDistance = RangeMetersPerVolume;
            music.rolloffMode = AudioRolloffMode.Linear;
            music.outputAudioMixerGroup = AudioEventManager.GroupFor(Game, AudioCategory.Music);

            var playback = _unityObject.AddComponent<SyncedAudioPlayback>();
            // Read through a delegate, so track changes from later interactions are picked up
            // without setting the component up again.
            playback.ForcedTrack = () => _trackIndex.Value;
            // Tick-derived offset, not local wall time: every client passes through this
            // call at a different local time, but `EntityManager.Tick` is one clock.
            playback.Initialize(music, SoundEffectRegistry.Get(SoundEffect.RadioMusic).Addressables,
                () => EntityManager.Tick * NetworkGeneral.SecondsPerTick);
            PortalAudioGhosts.AttachTo(music, playback);
        }

        public void Interact(BasePlayablePawnLogic interactor)
        {
            int count = SoundEffectRegistry.Get(SoundEffect.RadioMusic).Addressables.Length;
            // Wraps back to the first track: with 3 tracks, index 2 becomes 0.
            _trackIndex.Value = (byte)((_trackIndex.Value + 1) % count);
        }
    }
}
