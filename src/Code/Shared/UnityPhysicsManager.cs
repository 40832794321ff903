using System.Collections.Generic;
using UnityEngine;
using LiteEntitySystem;

namespace Code.Shared
{
    [EntityFlags(EntityFlags.UpdateOnClient)]
    public class UnityPhysicsManager : SingletonEntityLogic
    {
        public PhysicsScene PhysicsScene { get; private set; }
        // Physics runs in the player's own local space, so every world <-> local conversion needs the
        // root's current transform.
        public Transform Root { get; private set; }
        public byte ServerId { get; private set; }

        private readonly List<ISyncedPhysicsBody> _syncedBodies = new();

        public void RegisterSyncedBody(ISyncedPhysicsBody body)
        {
            _syncedBodies.Add(body);
        }

        public void UnregisterSyncedBody(ISyncedPhysicsBody body)
        {
            _syncedBodies.Remove(body);
        }

        public UnityPhysicsManager(EntityParams entityParams) : base(entityParams)
        {
            // LiteEntitySystem owns the step, so physics is simulated from script.
            Physics.simulationMode = SimulationMode.Script;
            Physics.SyncTransforms();
        }

        public UnityPhysicsManager Init(Transform root, byte serverId)
        {
            Root = root;
            ServerId = serverId;
            PhysicsScene = root.gameObject.scene.GetPhysicsScene();
            return this;
        }

        public Vector3 ToWorld(Vector3 serverLocal) => Root.position + serverLocal;
        public Vector3 ToLocal(Vector3 world) => world - Root.position;

        protected override void Update()
        {
            if (EntityManager.IsClient)
            {
                Physics.SyncTransforms();
                return;
            }

            // PreSimulate (player input / drive) sets the kinematic targets and intents; the scene is
            // stepped once by Simulate.
            foreach (var body in _syncedBodies)
                body.PreSimulate();

            // PostSimulate commits physics' transform writes into the entity's synced state.
            PhysicsScene.Simulate(EntityManager.DeltaTimeF);
            foreach (var body in _syncedBodies)
                body.PostSimulate();
        }
    }
}
