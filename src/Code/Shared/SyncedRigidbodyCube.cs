using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Server-simulated rigidbody cube for the Koth game that is kicked upward on a fixed tick
    /// interval and styled only on clients.
    /// </summary>
    public class SyncedRigidbodyCube : BaseSyncedRigidbodyEntity, IHasGameType
    {
        private const int FORCE_INTERVAL_TICKS = 60;
        private const float FORCE_STRENGTH = 7.5f;

        /// <summary>
        /// Counts server pre-simulate calls; it resets on every kick.
        /// </summary>
        private int _tickCounter;

        public GameType Game => GameType.Koth;

        public SyncedRigidbodyCube(LiteEntitySystem.EntityParams entityParams) : base(entityParams) { }

        protected override void LoadRepresentation()
        {
            // Only clients apply the visual style; the server uses the primitive as built.
            if (!EntityManager.IsServer) EntityStyle.ApplyTo(UnityObject, Game, _physicsManager.ServerId, true);
        }

        /// <summary>
        /// Sets the synced position and resets rotation to identity.
        /// </summary>
        public void Initialize(Vector3 position)
        {
            _position.Value = position;
            _rotation.Value = Quaternion.identity;
        }

        protected override GameObject BuildUnityObject()
        {
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.name = $"RBCube_{Id}";
            return obj;
        }

        protected override void OnServerPreSimulate()
        {
            _tickCounter++;
            // The kick happens on every 60th call, after which the counter goes back to zero.
            if (_tickCounter < FORCE_INTERVAL_TICKS) return;

            _tickCounter = 0;
            // Y is drawn from 0.5 to 1, so after normalizing the direction always points partly
            // upward.
            Vector3 direction = new Vector3(
                Random.Range(-1f, 1f),
                Random.Range(0.5f, 1f),
                Random.Range(-1f, 1f)
            ).normalized;
            // An impulse of 7.5 along that unit direction changes velocity at once rather than
            // over time.
            _rb.AddForce(direction * FORCE_STRENGTH, ForceMode.Impulse);
        }
    }
}
