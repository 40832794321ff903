using LiteEntitySystem;

namespace Code.Shared
{
    // Session-level presentation of the local pawn: the camera binding, and the art and atmosphere shown
    // when the pawn belongs to another game than the world it stands in.
    public class SwapPresentation : SingletonEntityLogic
    {
        public SwapPresentation(EntityParams entityParams) : base(entityParams)
        {
        }

        public void PreDetach()
        {
            LocalWorld.ViewOverride = null;
            LocalWorld.ViewServerIdOverride = null;
            PersistentCameraController.SetTarget(null, false);
        }

        public void AttachForCurrent()
        {
            PreDetach();
            BasePlayablePawnLogic pawn = LocalPawnEventDispatcher.CurrentPawn;
            if (pawn == null) return;
            GameType worldGame = ServerDirectory.Get(EntityManager.GetSingleton<UnityPhysicsManager>().ServerId).Game;
            if (pawn.GameType != worldGame)
            {
                LocalWorld.ViewOverride = pawn.GameType;
                LocalWorld.ViewServerIdOverride = ServerDirectory.IdOf(pawn.GameType);
            }
            PersistentCameraController.SetTarget(pawn.View.transform, !pawn.FirstPerson);
        }
    }
}
