using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Predicted local pawn in the destination world.
    /// Created the instant the owner's movement predicts a portal crossing, so the
    /// camera can move onto the destination side while the real pawn entity is still
    /// in the source world. Fed the owner's input locally per tick (and relayed to the
    /// server), the phantom follows the server's destination motion and dies the moment
    /// the server's real pawn arrives — the real pawn adopts the phantom's look with the
    /// leftover position difference as a visual offset.
    /// At most one phantom at a time.
    /// </summary>
    public static class PhantomPawn
    {
        // Generous: a genuinely missing pawn is a server rejection, not a slow
        // network — holding the camera on a standalone longer than this would just
        // hide a controlled pawn.
        private const float TimeoutSeconds = 2.0f;

        /// <summary>
        /// Static state: at most one phantom exists at a time, with its source and destination
        /// worlds.
        /// </summary>
        private static BasePlayablePawnLogic _phantom;
        private static BasePlayablePawnLogic _sourcePawn;
        private static WorldClient _sourceWorld;
        private static WorldClient _destWorld;
        /// <summary>
        /// The portal's map yaw delta, kept so Cancel can map the phantom's look back into the
        /// source world.
        /// </summary>
        private static float _yawDelta;
        private static float _age;

        public static bool IsActive => _phantom != null && !_phantom.IsDestroyed;

        /// <summary>
        /// The owner's movement prediction just crossed a portal: spawn the destination
        /// phantom immediately and hide the origin pawn's model (its entity stays alive).
        /// </summary>
        public static void OnPredictedCrossing(BasePlayablePawnLogic pawn, PortalEntity portal)
        {
            // A phantom is still tracked, even a destroyed one that Tick hasn't cleared yet, so
            // this crossing is ignored.
            if (_phantom != null)
                return;

            WorldClient destWorld = ClientLogic.GetWorld(portal.DestServerId);
            WorldClient sourceWorld = ClientLogic.GetWorld(
                pawn.EntityManager.GetSingleton<UnityPhysicsManager>().ServerId);
            // Both worlds must be known, and the destination needs a manager, or there is nowhere
            // to spawn.
            if (destWorld?.Manager == null || sourceWorld == null)
                return;
            if (!destWorld.Manager.TryGetSingleton<UnityPhysicsManager>(out _))
            {
                // Destination world not synced yet: no prediction — the arrival is
                // server-driven.
                Debug.LogWarning($"[C] World {portal.DestServerId} not synced; skipping crossing prediction");
                return;
            }

            // Captured before any state changes, using the look the owner has at the moment of
            // crossing.
            PawnCrossSnapshot snapshot = pawn.CaptureCrossSnapshot(portal, pawn.View.CurrentLook);
            _sourcePawn = pawn;
            _sourceWorld = sourceWorld;
            _destWorld = destWorld;
            _yawDelta = portal.MapYawDelta;
            // The timeout counts from this crossing.
            _age = 0;

            // Standalone (script-owned) entity in the destination world's manager.
            _phantom = PawnSpawner.SpawnStandalone(
                destWorld.Manager,
                pawn,
                p => p.InitPhantom(snapshot));

            // A failed spawn clears the tracked state, so a later crossing can try again and the
            // origin pawn stays visible.
            if (_phantom == null)
            {
                Debug.LogError("[C] Phantom spawn failed; staying on origin pawn");
                Clear();
                return;
            }
            // The held item is recreated before posing so the first pose already includes it.
            _phantom.RecreateHeldItem();
            _phantom.PoseNow();
            // Hide the origin pawn's model while the phantom stands in for it.
            pawn.SetPhantomHidden(true);

            // Apply the destination region's presentation now rather than after the
            // server round trip.
            ClientLogic.ApplyRegionPresentation(destWorld.ServerId);
            Debug.Log($"[C] Predicted portal crossing -> phantom in world {destWorld.ServerId} at {_phantom.RawPosition}");
        }

        /// <summary>Physics tick for the phantom: local prediction + a relayed input for
        /// the server.</summary>
        public static void FeedInput(BasePlayablePawnLogic phantom)
        {
            // Only the tracked phantom is driven. Input for the destination world is relayed to
            // that world's server.
            if (phantom != _phantom || _destWorld == null)
                return;

            PlayerInputPacket input = BasePawnController.PollLocalInput(phantom);
            phantom.SetInput(input);
            _destWorld.SendInputRelay(input);
        }

        /// <summary>Per-frame: timeout guard + dead-phantom cleanup.</summary>
        public static void Tick()
        {
            if (_phantom == null)
                return;

            // Counted in frame time, since Tick runs per frame.
            _age += Time.deltaTime;
            // Cancels on the timeout, an externally destroyed phantom, or a lost source pawn.
            if (_age >= TimeoutSeconds || _phantom.IsDestroyed || _sourcePawn == null)
                Cancel();
        }

        /// <summary>
        /// The server's pawn just arrived in the phantom's world. Adopt the phantom's
        /// look and the offset from the predicted to the real position.
        /// </summary>
        public static bool TryAdopt(BasePlayablePawnLogic newPawn, out Vector2 look, out Vector3 visualOffset)
        {
            look = default;
            visualOffset = default;
            // Only a pawn arriving in the destination world's manager replaces the phantom.
            if (!IsActive || newPawn.EntityManager != _destWorld.Manager)
                return false;

            look = _phantom.View.CurrentLook;
            // Predicted minus real position. Example: phantom at (10,0,5), arrival at (9.5,0,5)
            // gives an offset of (0.5,0,0).
            visualOffset = _phantom.RawPosition - newPawn.RawPosition;
            BasePlayablePawnLogic phantom = _phantom;
            // State is cleared before Destroy, so IsActive is already false while the phantom is
            // being destroyed. Clear leaves _age set, so the log still reads it.
            Clear();
            phantom.Destroy();
            Debug.Log($"[C] Phantom adopted by arriving pawn after {_age:F2}s " +
                      $"(offset {visualOffset.magnitude:F2}m, phantom {phantom.RawPosition}, arrived {newPawn.RawPosition})");
            return true;
        }

        /// <summary>
        /// No pawn arrived in time: destroy the phantom and put the camera back on the
        /// origin pawn (look corrected by the portal's yaw delta).
        /// </summary>
        private static void Cancel()
        {
            Debug.Log($"[C] Phantom canceled after {_age:F2}s (no pawn arrived)");
            BasePlayablePawnLogic phantom = _phantom;
            BasePlayablePawnLogic sourcePawn = _sourcePawn;
            WorldClient sourceWorld = _sourceWorld;
            // The look is read before the phantom is destroyed, while it still exists.
            Vector2? phantomLook = phantom is { IsDestroyed: false } ? phantom.View.CurrentLook : null;
            // Clear leaves _yawDelta, which is still used below.
            Clear();

            if (phantom is { IsDestroyed: false })
                phantom.Destroy();

            // The source pawn may be gone already: nothing to restore.
            if (sourcePawn == null || sourcePawn.IsDestroyed)
                return;

            sourcePawn.SetPhantomHidden(false);
            if (phantomLook.HasValue)
                sourcePawn.View.CurrentLook = phantomLook.Value - new Vector2(_yawDelta, 0f);
            sourcePawn.View.ApplyLookNow();
            PersistentCameraController.SetTarget(sourcePawn.View.transform, !sourcePawn.FirstPerson);
            // Control and presentation go back to the source world.
            ClientLogic.PromoteFor(sourcePawn.EntityManager);
            ClientLogic.ApplyRegionPresentation(sourceWorld.ServerId);
        }

        private static void Clear()
        {
            _phantom = null;
            _sourcePawn = null;
            _sourceWorld = null;
            _destWorld = null;
        }
    }
}
