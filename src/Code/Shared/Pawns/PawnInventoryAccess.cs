using UnityEngine;

namespace Code.Shared
{
    /// <summary>
    /// Encapsulates the pawn's inventory access grant list (the authority boundary).
    /// Lifecycle events (open/close chest, walk-away) go through here.
    /// </summary>
    public sealed class PawnInventoryAccess
    {
        /// <summary>
        /// Metres between the pawn's authoritative position and the external inventory's parent.
        /// Beyond this the walk-away rule closes every external grant.
        /// </summary>
        private const float ExternalInventoryMaxDistance = 4.0f;

        private readonly BasePlayablePawnLogic _pawn;
        /// <summary>
        /// Ordered list: index 0 is the pawn's own inventory and every later entry is external. The
        /// close and walk-away logic rely on this order.
        /// </summary>
        private readonly LiteEntitySystem.Extensions.SyncList<InventoryGrant> _grants;
        private bool _wasInventoryOpen;

        public PawnInventoryAccess(BasePlayablePawnLogic pawn, LiteEntitySystem.Extensions.SyncList<InventoryGrant> grants)
        {
            _pawn = pawn;
            _grants = grants;
        }

        public bool HasAccess(LiteEntitySystem.EntitySharedReference inventory, InventoryAccess required)
        {
            // Shared grant-list rule.
            return InventoryAccessRules.HasAccess(_grants, inventory, required);
        }

        /// <summary>Adds or updates a grant and enables reads of that inventory.</summary>
        public void GrantAccess(LiteEntitySystem.EntitySharedReference inventory, InventoryAccess level)
        {
            // Updating in place keeps the grant's position, so the own-first order survives
            // re-grants.
            var grant = new InventoryGrant { inventory = inventory, access = level };
            int index = IndexOfGrant(inventory);
            if (index >= 0)
                _grants[index] = grant;
            else
                _grants.Add(grant);

            // Server only; see SetReadsEnabled. Reads are enabled even when the grant already
            // existed.
            SetReadsEnabled(inventory, true);
        }

        /// <summary>
        /// Removes the grant for <paramref name="inventory"/>, if there is one.
        /// </summary>
        public void RevokeAccess(LiteEntitySystem.EntitySharedReference inventory)
        {
            int index = IndexOfGrant(inventory);
            // With no grant there is nothing to revoke, so the sync group is left as it is.
            if (index < 0)
                return;

            _grants.RemoveAt(index);
            SetReadsEnabled(inventory, false);
        }

        /// <summary>
        /// Opens an external inventory (chest/workbench): any previous external grant is
        /// revoked, then the new access grant is issued — unless it was already open
        /// (toggle press), in which case it stays closed.
        /// </summary>
        public void OpenExternalInventory(LiteEntitySystem.EntitySharedReference inventory, InventoryAccess level)
        {
            // Index 0 is the own inventory, so > 0 means this inventory is already open as an
            // external one. The press then acts as a toggle and closes it.
            bool closedJustNow = IndexOfGrant(inventory) > 0;
            CloseExternalInventories();
            if (!closedJustNow)
                GrantAccess(inventory, level);
        }

        /// <summary>Revokes every external (non-primary) inventory grant.</summary>
        public void CloseExternalInventories()
        {
            // Back to front: each revoke removes the last grant.
            while (_grants.Count > 1)
                RevokeAccess(_grants[^1].inventory);
        }

        /// <summary>Per-tick external-inventory lifetime rule.</summary>
        public void EnforceExternalLifetime(bool inventoryOpen)
        {
            // Overlay-key released: drop every external inventory access. Own inventory
            // is the first grant and is unaffected.
            bool overlayClosed = _wasInventoryOpen && !inventoryOpen;
            // Stored before the early return so the open-to-closed edge is still seen on ticks
            // with no external grants.
            _wasInventoryOpen = inventoryOpen;
            if (_grants.Count <= 1)
                return;

            // The overlay just closed: every external grant goes, whatever the distance.
            if (overlayClosed)
            {
                CloseExternalInventories();
                return;
            }

            // Walk-away: close once the accessed entity leaves range (validated against
            // the authoritative position).
            if (!_pawn.EntityManager.TryGetEntityById(_grants[1].inventory, out InventoryEntity inventory))
                return;

            // If the inventory entity is missing or its parent has no world position, the grant
            // stays open.
            if (inventory.GetParent<LiteEntitySystem.EntityLogic>() is not IWorldPositioned accessed)
                return;

            // Only the first external grant (index 1) is range-checked; closing drops all of them.
            if (Vector3.Distance(_pawn.RawPosition, accessed.WorldPosition) > ExternalInventoryMaxDistance)
                CloseExternalInventories();
        }

        /// <summary>Index of the grant rooted at <paramref name="inventory"/>, or -1.</summary>
        private int IndexOfGrant(LiteEntitySystem.EntitySharedReference inventory)
        {
            // The grant list is tiny and order defines the root (own first), so this stays a
            // linear scan rather than a per-pawn dictionary.
            for (int i = 0; i < _grants.Count; i++)
            {
                if (_grants[i].inventory == inventory)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Server-side sync-group toggle for one inventory replica, addressed to this
        /// pawn's owner.
        /// </summary>
        private void SetReadsEnabled(LiteEntitySystem.EntitySharedReference inventory, bool enabled)
        {
            // Sync groups are toggled only on the server. On a client, grant changes update only
            // the list.
            if (!_pawn.EntityManager.IsServer)
                return;

            if (_pawn.EntityManager.TryGetEntityById(inventory, out InventoryEntity entity))
                _pawn.ServerManager.ToggleSyncGroup(_pawn.OwnerId, entity, LiteEntitySystem.SyncGroup.SyncGroup1, enabled);
        }
    }
}
