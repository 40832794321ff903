/*
 * builds a table of inventory presets once, before the first scene loads, and answers slot
 * questions from it. Init fills Presets from a set of definitions, and the centipede body's
 * sections are generated by a loop. SlotCountOf, SectionAt, the helpers built on SectionAt, and
 * HotbarSlot all read that one shared dictionary. For a preset that is missing from it they return
 * 0, false, None or -1. Panels is a separate fixed map from three presets to their UI panel
 * addressables.
 */
using System.Collections.Generic;
using Code.Shared.Climber;
using UnityEngine;

namespace Code.Shared
{
    /// which slots an inventory has and how each one behaves: its role
    /// decides whether it holds a held item or a worn body part
    public struct InventoryPresetDefinition
    {
        public InventoryPresetType Preset;
        public InventorySection[] Sections;

        /// <summary>
        /// the sum of every section's Count, or 0 when Sections is null; it ignores Start, so for
        /// KothPlayerDefault it is 6+1+1+1+15 = 24
        /// </summary>
        public int SlotCount
        {
            get
            {
                int total = 0;
                if (Sections != null)
                    for (int i = 0; i < Sections.Length; i++)
                        total += Sections[i].Count;
                return total;
            }
        }
    }

    /// what kind of thing a field's slots are about, and how it is laid out
    public static class InventoryPresetRegistry
    {
        /// <summary>
        /// empty until Init runs, and every lookup below treats a preset it lacks as having no
        /// slots
        /// </summary>
        public static readonly Dictionary<InventoryPresetType, InventoryPresetDefinition> Presets = new();

        public static readonly Dictionary<InventoryPresetType, AddressableName> Panels = new()
        {
            { InventoryPresetType.KothPlayerDefault, AddressableName.Koth__UI__InventoryPanel__Player },
            { InventoryPresetType.KothChest, AddressableName.Koth__UI__InventoryPanel__Chest },
            { InventoryPresetType.ClimberBody, AddressableName.Climber__UI__InventoryPanel__Player },
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Init()
        {
            // makes a repeated call a no-op; otherwise re-adding the same keys would throw at the
            // TryAdd below
            if (Presets.Count > 0)
                return;
            // the set does not collapse definitions that share a Preset, because each one holds
            // its own new Sections array, so a repeated preset type reaches TryAdd and throws
            var presets = new HashSet<InventoryPresetDefinition>
            {
                new()
                {
                    Preset = InventoryPresetType.KothPlayerDefault,
                    Sections = new[]
                    {
                        // hotbar
                        new InventorySection
                        {
                            // sections are laid end to end, hotbar 0-5, equipment 6-8, backpack
                            // 9-23; each Start must equal the previous Start plus Count or
                            // SectionAt's first-match scan would give overlapping slots to the
                            // earlier section
                            Start = 0, Count = 6, Role = SlotRole.Hotbar,
                            AllowedCategories = ItemCategory.None,
                        },
                        // equipment
                        new InventorySection
                        {
                            Start = 6, Count = 1, Role = SlotRole.Main,
                            AllowedCategories = ItemCategory.Armor,
                        },
                        new InventorySection
                        {
                            Start = 7, Count = 1, Role = SlotRole.Main,
                            AllowedCategories = ItemCategory.Accessory,
                        },
                        new InventorySection
                        {
                            Start = 8, Count = 1, Role = SlotRole.Main,
                            AllowedCategories = ItemCategory.Helmet,
                        },
                        // backpack
                        new InventorySection
                        {
                            Start = 9, Count = 15, Role = SlotRole.Main,
                            AllowedCategories = ItemCategory.None,
                        },
                    },
                },
                new()
                {
                    Preset = InventoryPresetType.KothChest,
                    Sections = new[]
                    {
                        new InventorySection
                        {
                            // a chest is a single run of slots 0 to 17
                            Start = 0, Count = 18, Role = SlotRole.Main,
                            AllowedCategories = ItemCategory.None,
                        },
                    },
                },
                new()
                {
                    // server and client must agree on the indices, hence a
                    // preset rather than anything about parts themselves
                    Preset = InventoryPresetType.ClimberBody,
                    Sections = new[]
                    {
                        new InventorySection
                        {
                            // slot indices come from ClimberBodySlots constants, and only head and
                            // torso set KeepFilled, so KeepsFilledAt is false for the limbs
                            Start = ClimberBodySlots.Head, Count = 1, Role = SlotRole.Body,
                            AllowedCategories = ItemCategory.ClimberHead,
                            KeepFilled = true,
                        },
                        new InventorySection
                        {
                            Start = ClimberBodySlots.Torso, Count = 1, Role = SlotRole.Body,
                            AllowedCategories = ItemCategory.ClimberTorso,
                            KeepFilled = true,
                        },
                        new InventorySection
                        {
                            Start = ClimberBodySlots.LeftArm, Count = 1, Role = SlotRole.Body,
                            AllowedCategories = ItemCategory.ClimberLeftArm,
                        },
                        new InventorySection
                        {
                            Start = ClimberBodySlots.RightArm, Count = 1, Role = SlotRole.Body,
                            AllowedCategories = ItemCategory.ClimberRightArm,
                        },
                        new InventorySection
                        {
                            Start = ClimberBodySlots.LeftLeg, Count = 1, Role = SlotRole.Body,
                            AllowedCategories = ItemCategory.ClimberLeftLeg,
                        },
                        new InventorySection
                        {
                            Start = ClimberBodySlots.RightLeg, Count = 1, Role = SlotRole.Body,
                            AllowedCategories = ItemCategory.ClimberRightLeg,
                        },
                        // hotbar
                        new InventorySection
                        {
                            Start = ClimberBodySlots.HotbarStart, Count = 6, Role = SlotRole.Hotbar,
                            AllowedCategories = ItemCategory.None,
                        },
                        // backpack
                        new InventorySection
                        {
                            Start = ClimberBodySlots.MainStart, Count = 12, Role = SlotRole.Main,
                            AllowedCategories = ItemCategory.None,
                        },
                    },
                },
                new()
                {
                    Preset = InventoryPresetType.ModularCentipedeBody,
                    Sections = ModularCentipedeSections(),
                },
            };
            foreach (InventoryPresetDefinition preset in presets)
                if (!Presets.TryAdd(preset.Preset, preset))
                    throw new System.Exception($"Tried to add inventory preset {preset.Preset} twice!");
        }

        /// one head, then six torso segments with four sockets each
        private static InventorySection[] ModularCentipedeSections()
        {
            // each section is stored at the index equal to its own Start, so entry i covers slot
            // i; an index no formula below writes stays a default section with Count 0, which
            // SectionAt never matches
            var sections = new InventorySection[ModularCentipedeBody.SlotCount];
            sections[ModularCentipedeBody.Head] = new InventorySection
            {
                Start = ModularCentipedeBody.Head, Count = 1, Role = SlotRole.Body,
                AllowedCategories = ItemCategory.ClimberHead,
                KeepFilled = true,
            };
            // only the first torso segment is kept filled; later torsos may be empty
            for (int segment = 0; segment < ModularCentipedeBody.MaxTorsos; segment++)
            {
                int torsoSlot = ModularCentipedeBody.TorsoSlot(segment);
                sections[torsoSlot] = new InventorySection
                {
                    Start = (byte)torsoSlot, Count = 1, Role = SlotRole.Body,
                    AllowedCategories = ItemCategory.ClimberTorso,
                    KeepFilled = segment == 0,
                };
                // each socket's allowed categories depend on its position within the segment, not
                // on the segment number
                for (int socket = 0; socket < ModularCentipedeBody.SocketsPerTorso; socket++)
                {
                    int socketSlot = ModularCentipedeBody.SocketSlot(segment, socket);
                    sections[socketSlot] = new InventorySection
                    {
                        Start = (byte)socketSlot, Count = 1, Role = SlotRole.Body,
                        AllowedCategories = ModularCentipedeBody.SocketCategories(socket),
                    };
                }
            }
            return sections;
        }

        /// <summary>
        /// 0 for a preset not registered, the same as a preset with no sections
        /// </summary>
        public static int SlotCountOf(InventoryPresetType preset)
            => InventoryPresetRegistry.Presets.TryGetValue(preset, out InventoryPresetDefinition definition)
                ? definition.SlotCount
                : 0;

        /// the section a slot belongs to, if any
        public static bool SectionAt(InventoryPresetType preset, int slotIndex, out InventorySection section)
        {
            // set before the early returns so the out value is always assigned, even on failure
            section = default;
            if (!InventoryPresetRegistry.Presets.TryGetValue(preset, out InventoryPresetDefinition definition)
                || definition.Sections == null)
                return false;
            for (int i = 0; i < definition.Sections.Length; i++)
            {
                InventorySection candidate = definition.Sections[i];
                // a section covers the half-open range Start to Start+Count, so the backpack with
                // Start 9 and Count 15 matches 9 through 23 but not 24; a negative index matches
                // nothing
                if (slotIndex < candidate.Start || slotIndex >= candidate.Start + candidate.Count)
                    continue;
                section = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// None both for a slot outside every section and for a section that allows None, so
        /// callers cannot tell them apart from this result
        /// </summary>
        public static ItemCategory AllowedCategoriesAt(InventoryPresetType preset, int slotIndex)
            => SectionAt(preset, slotIndex, out InventorySection section) ? section.AllowedCategories : ItemCategory.None;

        /// <summary>
        /// false when the slot has no section
        /// </summary>
        public static bool KeepsFilledAt(InventoryPresetType preset, int slotIndex)
            => SectionAt(preset, slotIndex, out InventorySection section) && section.KeepFilled;

        /// <summary>
        /// false when the slot has no section, so unknown slots are never treated as body slots
        /// </summary>
        public static bool IsBodySlot(InventoryPresetType preset, int slotIndex)
            => SectionAt(preset, slotIndex, out InventorySection section) && section.Role == SlotRole.Body;

        /// the inventory slot for a hotbar slot, or -1 if the preset has no hotbar slot there
        public static int HotbarSlot(InventoryPresetType preset, int hotbarIndex)
        {
            // rejects negative indices before any lookup, so the addition below never yields a
            // slot before Start
            if (hotbarIndex < 0
                || !InventoryPresetRegistry.Presets.TryGetValue(preset, out InventoryPresetDefinition definition)
                || definition.Sections == null)
                return -1;
            // hotbar section
            foreach (InventorySection section in definition.Sections)
            {
                if (section.Role != SlotRole.Hotbar)
                    continue;
                // only the first Hotbar section is used, so an index past its Count gives -1 even
                // if a later hotbar section exists; for KothPlayerDefault hotbar 3 maps to slot 3
                // and hotbar 6 to -1
                return hotbarIndex < section.Count ? section.Start + hotbarIndex : -1;
            }
            // reached by presets without a hotbar section, such as the centipede body
            return -1;
        }
    }
}
