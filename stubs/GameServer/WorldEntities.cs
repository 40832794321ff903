// Stand-in for what a world's scene and its server spawn: the entities the world prefab marks (a PortalEntity per PortalAnchor,
// the props at the empty markers named after them) and the NPCs each NpcSpawnVolume asks for (no controllers).
using System;
using System.Collections.Generic;
using System.Linq;
using Code.Shared;
using Code.Shared.Climber;
using Code.Shared.Koth;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class World
{
    private class Volume
    {
        public NpcSpawnVolume Spec;
        public readonly List<BasePlayablePawnLogic> Standing = new List<BasePlayablePawnLogic>();
        public float NextSpawnAt;
    }

    private readonly List<Volume> _volumes = new List<Volume>();

    private void SpawnWorldEntities()
    {
        foreach (PortalAnchor anchor in _root.GetComponentsInChildren<PortalAnchor>(true))
            _manager.AddEntity<PortalEntity>(p => p.Initialize(anchor.Id));
        foreach (Transform marker in _root.GetComponentsInChildren<Transform>(true))
        {
            Vector3 at = marker.position - _root.position;
            switch (marker.name)
            {
                case nameof(ChestEntity):
                    _manager.AddEntity<ChestEntity>(c => c.Initialize(at, marker.rotation, marker.lossyScale));
                    break;
                case nameof(RadioEntity):
                    _manager.AddEntity<RadioEntity>(r => r.Initialize(at, marker.rotation, marker.lossyScale, _entry.Game));
                    break;
                case nameof(SyncedRigidbodyCube):
                    _manager.AddEntity<SyncedRigidbodyCube>(c => c.Initialize(at));
                    break;
                case nameof(ObserverEntity):
                    ObserverPreset preset = ObserverPreset.Roll();
                    ModularRagdollSeed seed = ObserverEntity.SeedAt(marker.position, marker.up, preset);
                    _manager.AddEntity<ObserverEntity>(o => o.Initialize(seed, preset, marker.position));
                    break;
            }
        }
        foreach (NpcSpawnVolume spec in _root.GetComponentsInChildren<NpcSpawnVolume>(true))
            _volumes.Add(new Volume { Spec = spec });
    }

    // Each volume keeps its own count standing, one spawn per interval, under the cap of all volumes together and
    // never within its block radius of a player's pawn. A volume spans its transform's box.
    private void SpawnNpcs()
    {
        foreach (Volume volume in _volumes)
            volume.Standing.RemoveAll(npc => npc.IsDestroyed);
        int standing = _volumes.Sum(v => v.Standing.Count);
        foreach (Volume volume in _volumes)
        {
            NpcSpawnVolume spec = volume.Spec;
            if (Time.time < volume.NextSpawnAt || volume.Standing.Count >= spec.TargetCount || standing >= spec.WorldCap)
                continue;
            Vector3 at = spec.transform.TransformPoint(new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f),
                Random.Range(-0.5f, 0.5f))) - _root.position;
            if (_clients.Values.Any(c => c.Controller.ControlledEntity is { } pawn &&
                                         Vector3.Distance(pawn.RawPosition, at) < spec.PlayerBlockRadius))
                continue;
            BasePlayablePawnLogic npc = SpawnNpc(spec, at);
            Debug.Log($"[S] {_entry.Game}: {spec.name} spawned {npc} at {at}");
            volume.Standing.Add(npc);
            volume.NextSpawnAt = Time.time + Random.Range(spec.MinSpawnIntervalSeconds, spec.MaxSpawnIntervalSeconds);
            standing++;
        }
    }

    private BasePlayablePawnLogic SpawnNpc(NpcSpawnVolume spec, Vector3 at)
    {
        switch (spec.Kind)
        {
            case GameEntities.Seagull:
                return _manager.AddEntity<SeagullPawn>(s => s.Spawn(at));
            case GameEntities.ModularCentipede:
                ModularCentipedePawn centipede = _manager.AddEntity<ModularCentipedePawn>(c => c.SpawnAt(at));
                ModularCentipedeLoadout.Fill(centipede.OwnInventory, Random.Range(spec.MinTorsos, spec.Torsos + 1));
                return centipede;
            default:
                throw new ArgumentOutOfRangeException(nameof(spec.Kind), spec.Kind, "no NPC spawns of this kind");
        }
    }
}
