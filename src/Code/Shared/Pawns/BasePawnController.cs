using System.Collections.Generic;
using LiteEntitySystem;
using LiteEntitySystem.Internal;
using LiteEntitySystem.Transport;
using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// On the server it counts down respawns and applies transfer and drop requests. On the client
    /// it polls input and raises the local-pawn edges. On both it picks direct or relayed input
    /// each tick.
    /// </summary>
    public class BasePawnController : HumanControllerLogic<PlayerInputPacket, BasePlayablePawnLogic>
    {
        [SyncVarFlags(SyncFlags.OnlyForOtherPlayers)]
        SyncVar<float> _respawnTimer;

        /// <summary>
        /// Seconds from losing a pawn to the server spawning a new one.
        /// </summary>
        const float RespawnDelaySeconds = 3f;

        public float RespawnTimer => _respawnTimer.Value;

        // True while control has been handed off; suppresses respawn and the local pawn-cleared edge.
        SyncVar<bool> _handedOff;

        // CLIENT ONLY: edge detection for the locally controlled pawn — which pawn we last observed and
        // its game type, so LocalPawnEventDispatcher sees each transition once.
        ushort _previousControlledEntityId;
        GameType? _previousGameType;

        // Relayed inputs attached via AttachInputRelay. BeforeControlledUpdate dequeues ONE per tick while
        // the pawn receives no direct input, and releases the relay once direct input arrives.
        Queue<PlayerInputPacket> _relayInputs;

        public BasePawnController(EntityParams entityParams) : base(entityParams)
        {
            // Requests are only handled on the server; clients only send them.
            if (EntityManager.IsServer)
            {
                SubscribeToClientRequestStruct<TransferRequest>(OnTransferRequested);
                SubscribeToClientRequestStruct<DropItemRequest>(OnDropRequested);
            }
        }

        /// <summary>
        /// Marks control as handed off, which stops respawns and the local deleted edge until
        /// ResumeControl.
        /// </summary>
        public void CompleteHandoff() => _handedOff.Value = true;

        // Resume direct control on the given pawn.
        public void ResumeControl(BasePlayablePawnLogic pawn)
        {
            _handedOff.Value = false;
            StartControl(pawn);
        }

        public void RequestTransfer(TransferRequest request)
            => SendRequestStruct(request);

        /// <summary>
        /// A request that arrives while no pawn is controlled is dropped.
        /// </summary>
        void OnTransferRequested(TransferRequest request)
            => ControlledEntity?.ServerApplyTransfer(request);

        public void RequestDrop(DropItemRequest request)
            => SendRequestStruct(request);

        void OnDropRequested(DropItemRequest request)
            => ControlledEntity?.ServerApplyDrop(request);

        protected override void Update()
        {
            // CLIENT ONLY. Drives LocalPawnEventDispatcher's NewPlayer/GameTypeChanged/DeletePlayer edges from
            // the LOCALLY-POSSESSED pawn changing/clearing — see the _previousControlledEntityId/_previousGameType
            // field doc.
            if (EntityManager.IsClient && (EntityManager.LocalPlayerKind == PlayerKind.Human
                ? IsLocalControlled && !_handedOff.Value
                : ServerDirectory.Get(EntityManager.GetSingleton<UnityPhysicsManager>().ServerId).IsLocalHumanBotPawn))
            {
                // 0 stands for "no pawn" here, so clearing the pawn registers as a change.
                var controlledEntityId = ControlledEntity?.Id ?? (ushort)0;
                if (controlledEntityId != _previousControlledEntityId)
                {
                    _previousControlledEntityId = controlledEntityId;
                    if (ControlledEntity != null && ControlledEntity.IsLocalControlled)
                    {
                        // Publish the current local pawn BEFORE the lifetime edge goes out.
                        LocalPawnEventDispatcher.SetCurrentPawn(ControlledEntity);
                        var gameType = ControlledEntity.GameType;
                        // No game type remembered means this is the first local pawn, or the first
                        // one since the last deletion.
                        if (!_previousGameType.HasValue)
                        {
                            _previousGameType = gameType;
                            LocalPawnEventDispatcher.NotifyLocalPlayerEntered(ControlledEntity);
                        }
                        else if (_previousGameType.Value != gameType)
                        {
                            _previousGameType = gameType;
                            // Session-level swaps run BEFORE the gameplay edges, mode lifecycles after.
                            EntityManager.GetSingleton<SwapPresentation>().PreDetach();
                            LocalPawnEventDispatcher.NotifyGameTypeChanged(gameType);
                            EntityManager.GetSingleton<SwapPresentation>().AttachForCurrent();
                        }
                    }
                    else if (ControlledEntity == null && IsLocalControlled && !_handedOff.Value)
                    {
                        // Observed-local entity deleted — no pawn remains. Publish BEFORE the edge.
                        LocalPawnEventDispatcher.SetCurrentPawn(null);
                        // Swap first, then the edge — the mirror of the attach order above.
                        EntityManager.GetSingleton<SwapPresentation>().AttachForCurrent();
                        LocalPawnEventDispatcher.NotifyPlayerDeleted();
                        // The next local pawn enters afresh.
                        _previousGameType = null;
                    }
                }
            }

            // No pawn: the server counts down to a respawn unless control was handed off.
            if (ControlledEntity == null)
            {
                if (EntityManager.IsServer && !_handedOff.Value)
                    HandleRespawn();

                // Clear pending input so nothing carries over to the next pawn.
                if (IsLocalControlled)
                    ModifyPendingInput() = new PlayerInputPacket();
                // With no pawn, none of the input handling below runs.
                return;
            }

            if (ControlledEntity.IsLocalControlled)
            {
                // Only the primary reads bindings; suspended while the phantom pawn is active.
                if (!ClientLogic.IsPrimary(EntityManager) || PhantomPawn.IsActive)
                {
                    ModifyPendingInput() = new PlayerInputPacket();
                    return;
                }
                // Polled only after the primary and phantom checks, so a suppressed client sends
                // an empty packet instead.
                var packet = PollLocalInput(ControlledEntity);

                // Client-side toggle for inventories.
                if (packet.clickedKeys.HasFlag(GameKeys.Interact) && ControlledEntity.InteractsByKey
                    && UIManager.InventoryLayer.HasValue)
                {
                    // Second press closes the open inventory.
                    if (UIManager.GetLayerEnabled(UIManager.InventoryLayer.Value))
                    {
                        // The same press that closes the inventory must not also open the main menu.
                        UIManager.SuppressMenuToggle();
                        UIManager.SetLayerEnabled(UIManager.InventoryLayer.Value, false);
                    }
                    // Opens the external inventory under the look ray.
                    else if (ControlledEntity.TryGetAimedExternalInventory(out var externalInventoryReference))
                    {
                        ControlledEntity.SetPendingExternalInventory(externalInventoryReference);
                        UIManager.SetLayerEnabled(UIManager.InventoryLayer.Value, true);
                    }
                }

                // The packet stored here is what the base class sends for this tick, interact
                // toggle included.
                ModifyPendingInput() = packet;
            }
        }

        public static PlayerInputPacket PollLocalInput(BasePlayablePawnLogic pawn)
        {
            var packet = InputReader.PollGameKeys();
            // Present marks the packet as direct input. BeforeControlledUpdate uses it to tell
            // direct input from an empty tick, and to drop the relay.
            packet.stickyHeldKeys |= GameKeys.Present;
            if (!pawn.SupportsAltLook)
                packet.stickyHeldKeys &= ~GameKeys.AltLook;
            // With the cursor unlocked, an interact press is not forwarded.
            if (!CursorLockStateHandler.IsLocked)
                packet.clickedKeys &= ~GameKeys.Interact;
            // Inventory menu open: hold InventoryOpen.
            if (CursorLockStateHandler.HasUnlockFlag(CursorUnlockFlag.InventoryMenu))
                packet.stickyHeldKeys |= GameKeys.InventoryOpen;
            // The look comes from the view's accumulated camera look, with sensitivity, clamping
            // and recoil already applied, not the raw mouse delta.
            packet.look = pawn.PollCurrentCameraLook();
            packet.aimDistance = PersistentCameraController.GetAimDistance(pawn);
            return packet;
        }

        /// <summary>
        /// Server only, once per tick with no pawn. The first call both sets the full delay and
        /// subtracts a tick. At 0.05 s per tick, for example, the pawn spawns after about 60 calls.
        /// </summary>
        void HandleRespawn()
        {
            // Start the countdown only when idle; a running timer keeps winding down.
            if (_respawnTimer.Value <= 0f)
                _respawnTimer.Value = RespawnDelaySeconds;

            _respawnTimer.Value -= NetworkGeneral.SecondsPerTick;
            if (_respawnTimer.Value <= 0f)
            {
                // Reset to zero so the next pawnless stretch restarts from the full delay.
                _respawnTimer.Value = 0f;
                SpawnPawn();
            }
        }

        /// <summary>
        /// Spawns the pawn for this server's game and takes control of it.
        /// </summary>
        protected virtual void SpawnPawn()
            => StartControl(PawnSpawner.Spawn(ServerManager, ServerDirectory.Get(
                ServerManager.GetSingleton<UnityPhysicsManager>().ServerId).Game));

        /// <summary>
        /// Replaces any earlier relay. The queue is held by reference, so clearing it on release
        /// also empties the caller's queue.
        /// </summary>
        public void AttachInputRelay(Queue<PlayerInputPacket> relay)
            => _relayInputs = relay;

        protected override void BeforeControlledUpdate()
        {
            // Stale inputs must not hit the replacement entity.
            if (ControlledEntity == null) return;

            // Priority: direct input, then one relayed packet per tick, then an empty packet that
            // keeps the current look so the pawn does not snap.
            var packet = CurrentInput;
            if (packet.stickyHeldKeys.HasFlag(GameKeys.Present))
            {
                // Direct control wins — release the relay feed.
                if (_relayInputs != null)
                {
                    _relayInputs.Clear();
                    _relayInputs = null;
                }
            }
            else if (_relayInputs != null && _relayInputs.Count > 0)
                packet = _relayInputs.Dequeue();
            else
                packet = new PlayerInputPacket { look = ControlledEntity.RawLook };

            // Server only: cycle to the next pawn kind and retire the current pawn.
            if (EntityManager.IsServer && packet.clickedKeys.HasFlag(GameKeys.DebugCyclePawn))
            {
                var current = ControlledEntity;
                var nextPawn = PawnSpawner.SpawnNextKothKind(ServerManager, current);
                // If no next kind can be spawned, the current pawn is kept. The debug packet is
                // applied to neither pawn.
                if (nextPawn != null)
                {
                    // Control moves to the new pawn before the old one is destroyed.
                    StartControl(nextPawn);
                    current.Destroy();
                }
                return;
            }

            ControlledEntity.SetInput(packet);
        }
    }
}
