/*
 * Builds separate physics worlds for predicting a climber's movement, one per server id.
 * CreateBody gets or lazily builds the scene for a server id, then adds a frozen-rotation sphere
 * rigidbody to it. Each scene holds a copy of that server's world prefab with scripts, rendering,
 * lights, terrain, audio and particles removed. The body is returned with the scene's PhysicsScene
 * so the caller can step that world. Scenes are cached statically and shared by all bodies made
 * for the same server.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Code.Shared.Climber
{
    public static class ClimberPredictionPhysics
    {
        /// <summary>
        /// One prediction scene per server id; a cached entry whose scene is no longer valid is
        /// overwritten in GetScene.
        /// </summary>
        static readonly Dictionary<byte, Scene> _scenes = new();

        public static (PhysicsScene scene, Rigidbody rigidbody) CreateBody(byte serverId, float radius, Vector3 center)
        {
            var scene = GetScene(serverId);

            var go = new GameObject("ClimberPredictionBody")
            {
                layer = LayerMask.NameToLayer("CharacterController")
            };
            // Putting the body in the prediction scene means it collides only with that scene's
            // stripped world copy.
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<SphereCollider>().radius = radius;
            go.GetComponent<SphereCollider>().center = center;
            go.GetComponent<SphereCollider>().material = ClimberPawn.SlickMaterial;

            var rb = go.AddComponent<Rigidbody>();
            rb.interpolation = RigidbodyInterpolation.None;
            // Rotation is frozen so the sphere slides along surfaces instead of rolling.
            rb.constraints = RigidbodyConstraints.FreezeRotation;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            return (scene.GetPhysicsScene(), rb);
        }

        static Scene GetScene(byte serverId)
        {
            // A cached scene is reused only while still valid; an unloaded one falls through and
            // is rebuilt under the same key.
            if (_scenes.TryGetValue(serverId, out var scene) && scene.IsValid())
            {
                return scene;
            }

            // Local Physics3D mode gives the scene its own physics world, which Unity does not
            // simulate automatically.
            scene = SceneManager.CreateScene($"ClimberPrediction_{serverId}",
                new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            var server = ServerDirectory.Get(serverId);
            var worldPrefab = AddressableCache.GetAssetSync(AddressableNames.WorldOf(server.Game));

            var instance = Object.Instantiate(worldPrefab);
            // Object.Destroy takes effect at the end of the frame, so the removed components still
            // exist when the instance is moved.
            StripToColliders(instance);
            SceneManager.MoveGameObjectToScene(instance, scene);

            _scenes[serverId] = scene;
            return scene;
        }

        static void StripToColliders(GameObject root)
        {
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Object.Destroy(mb);
            }

            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                Object.Destroy(r);
            }

            foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Object.Destroy(f);
            }

            foreach (var l in root.GetComponentsInChildren<Light>(true))
            {
                Object.Destroy(l);
            }

            foreach (var t in root.GetComponentsInChildren<Terrain>(true))
            {
                Object.Destroy(t);
            }

            foreach (var a in root.GetComponentsInChildren<AudioSource>(true))
            {
                Object.Destroy(a);
            }

            foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                Object.Destroy(p);
            }
        }
    }
}
