using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared.Climber
{
    /// <summary>Selects the ragdoll topology: Climber or Centipede.</summary>
    public enum ModularRagdollLayout : byte { Climber, Centipede }
}
