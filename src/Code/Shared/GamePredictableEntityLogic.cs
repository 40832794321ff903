/*
 * A base for predictable entities that adds two networked effects, one-shot sounds and surface
 * marks. A caller plays or places the effect locally at once, then sends the same data by RPC.
 * SendToOther routes it to the other peers, and ExecuteOnServer also runs the handler on the
 * server. The RPC handles are static, so every subclass shares them, and RegisterRPC fills them.
 */
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
    public abstract class GamePredictableEntityLogic : PredictableEntityLogic
    {
        /// <summary>
        /// Static handles filled during RPC registration and shared by all instances of every
        /// subclass.
        /// </summary>
        private static RemoteCall<NetworkedAudio.PlaySoundData> _playSoundRPC;
        private static RemoteCall<SurfaceMarks.MarkData> _markRPC;

        protected GamePredictableEntityLogic(EntityParams entityParams) : base(entityParams)
        {
        }

        protected override void RegisterRPC(ref RPCRegistrator r)
        {
            base.RegisterRPC(ref r);
            // Chaining to base first keeps the parent class's RPCs registered alongside these.
            r.CreateRPCAction<GamePredictableEntityLogic, NetworkedAudio.PlaySoundData>(
                this, OnPlaySound, ref _playSoundRPC,
                ExecuteFlags.SendToOther | ExecuteFlags.ExecuteOnServer);
            r.CreateRPCAction<GamePredictableEntityLogic, SurfaceMarks.MarkData>(
                this, OnPlaceMark, ref _markRPC,
                ExecuteFlags.SendToOther | ExecuteFlags.ExecuteOnServer);
        }

        private void OnPlaySound(NetworkedAudio.PlaySoundData data)
        {
            NetworkedAudio.OnReceive(this, data);
        }

        private void OnPlaceMark(SurfaceMarks.MarkData data)
        {
            SurfaceMarks.OnReceive(this, data);
        }

        public void PlaceNetworkedMark(SurfaceMark kind, Vector3 position, Vector3 normal, float scale = 1f)
        {
            // None produces no local mark and no RPC.
            if (kind == SurfaceMark.None) return;
            var data = SurfaceMarks.Make(kind, position, normal, scale);
            // The local copy is placed first, because SendToOther does not route the RPC back to
            // the caller.
            SurfaceMarks.PlaceLocal(this, in data);
            ExecuteRPC(ref _markRPC, data); 
        }

        public void PlayNetworkedSound(SoundEffect sound, Vector3 position)
        {
            // None plays nothing and sends nothing.
            if (sound == SoundEffect.None)
                return;
            NetworkedAudio.PlayLocal(this, sound, position);
            ExecuteRPC(ref _playSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)sound,
                position = position
            });
        }

        public void PlayNetworkedSound(SoundEffect sound, Transform followTarget)
        {
            if (sound == SoundEffect.None)
                return;
            NetworkedAudio.PlayLocal(this, sound, followTarget);
            ExecuteRPC(ref _playSoundRPC, new NetworkedAudio.PlaySoundData
            {
                soundEffect = (byte)sound,
                position = EntityManager.GetSingleton<UnityPhysicsManager>().ToLocal(followTarget.position)
            });
        }
    }
}
