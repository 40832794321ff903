using UnityEngine;
using UnityEngine.Playables;

namespace Code.Shared
{
    /// <summary>Base for NPC animators that drive their own playable graph from motion.</summary>
    public abstract class NpcAnimator : MonoBehaviour
    {
        protected PlayableGraph _graph;

        protected abstract void Build();
        protected abstract void OnDrive(Vector3 velocity, Vector2 look, float deltaTime);

        /// <summary>Builds and plays the graph on first use, then passes the motion on to the subclass.</summary>
        public void Drive(Vector3 velocity, Vector2 look, float deltaTime)
        {
            // A zero or negative step, such as while paused, does nothing, and the graph is not
            // even created yet.
            if (deltaTime <= 0f) return;

            // The graph is created lazily on the first positive step. It is named after the
            // concrete subclass.
            if (!_graph.IsValid())
            {
                _graph = PlayableGraph.Create(GetType().Name);
                Build();
                _graph.Play();
            }

            OnDrive(velocity, look, deltaTime);
        }

        private void OnDestroy()
        {
            // A PlayableGraph is not freed with the component, so it must be destroyed explicitly.
            if (_graph.IsValid()) _graph.Destroy();
        }
    }
}
