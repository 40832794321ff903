using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Weighted list of animation contributions, organized by layer. Computes normalized
    /// weights per layer for blending in PawnAnimator.ApplyAnimation.
    /// </summary>
    public class PawnAnimationState
    {
        // Per-layer weighted contribution lists
        public List<AnimationContribution>[] layers;

        // Aim angles
        public Vector2? aimAngles;

        // Head aim; null leaves the head alone.
        public Vector2? headAim;
        
        // Held item state
        public bool isHoldingItem;
        public float simulationTime;
        public float itemFireElapsed;
        public int fireVariant;
        public float? hipYawOffset;
        public float hipRotationWeight;

        /// <summary>
        /// The layer count is fixed here. A layerIndex outside 0..layerCount-1 throws in
        /// AddContribution and NormalizeLayer.
        /// </summary>
        public PawnAnimationState(int layerCount)
        {
            layers = new List<AnimationContribution>[layerCount];
            for (int i = 0; i < layerCount; i++)
            {
                layers[i] = new List<AnimationContribution>(4);
            }
        }

        /// <summary>Reset all contributions for the next CalculateAnimation pass.</summary>
        public void Clear()
        {
            // Lists are cleared rather than reallocated so their capacity is reused each pass.
            for (int i = 0; i < layers.Length; i++)
                layers[i].Clear();
            aimAngles = null;
            headAim = null;
            isHoldingItem = false;
            simulationTime = 0f;
            // This resets to -1, not 0, unlike the other numeric fields.
            itemFireElapsed = -1f;
            fireVariant = 0;
            hipYawOffset = null;
            hipRotationWeight = 0f;
        }

        /// <summary>Add a contribution to a layer.</summary>
        public void AddContribution(int layerIndex, int clipIndex, float time, float weight)
        {
            // The weight is stored as given. Layers summing to more or less than 1 are only fixed
            // by NormalizeLayer.
            layers[layerIndex].Add(new AnimationContribution(clipIndex, time, weight));
        }

        /// <summary>Normalize weights in a layer to sum to 1. Call after all contributions are added.</summary>
        public void NormalizeLayer(int layerIndex)
        {
            List<AnimationContribution> contributions = layers[layerIndex];
            
            float totalWeight = 0f;
            for (int i = 0; i < contributions.Count; i++)
                totalWeight += contributions[i].weight;
            
            // Weights 0.5 and 1.5 (sum 2) become 0.25 and 0.75. A sum within 0.001 of 1 is left as
            // is. An empty, all-zero or negative-sum layer is not touched, which also avoids
            // dividing by zero.
            if (totalWeight > 0 && Mathf.Abs(totalWeight - 1f) > 0.001f)
            {
                for (int i = 0; i < contributions.Count; i++)
                {
                    var c = contributions[i];
                    c.weight /= totalWeight;
                    // AnimationContribution is a struct, so the modified copy must be written back
                    // into the list.
                    contributions[i] = c;
                }
            }
        }
    }
}
