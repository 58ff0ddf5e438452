using System;
using System.Linq;
using FistVR;
using UnityEngine;

namespace Dravirix
{
    /// <summary>
    /// Cycles every MaterialSet to the next material on interaction, and applies the starting index
    /// once in Awake.
    /// </summary>
    public class MaterialSwitch : FVRInteractiveObject
    {
        // Single references
        public GameObject Base;
        public MaterialSet[] MaterialSets;
        public AudioEvent AudEvent_Toggle;

        public int CurMaterialIndex = 0;

        public override void Awake()
        {
            base.Awake();
            ApplyMaterial();
        }

        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);
            if (MaterialSets == null || MaterialSets.Length == 0)
            {
                Debug.LogWarning("Cannot toggle materials: MaterialSets is null or empty");
                return;
            }
            SM.PlayCoreSound(FVRPooledAudioType.GenericClose, AudEvent_Toggle, GameObject.transform.position);
            // The wrap uses the longest Materials array, so every set reaches all its materials;
            // ApplyMaterial wraps the index within each shorter set.
            CurMaterialIndex++;
            // Find the largest Materials.Length to cycle through indices
            var maxLength = MaterialSets.Max(ms => ms.Materials?.Length ?? 0);
            if (maxLength > 0)
            {
                CurMaterialIndex = CurMaterialIndex % maxLength;
            }
            else
            {
                CurMaterialIndex = 0; // Reset to 0 if no valid materials
                Debug.LogWarning("All Materials arrays are empty, resetting CurMaterialIndex");
            }
            this.ApplyMaterial();
        }

        private void ApplyMaterial()
        {
            if (MaterialSets == null || MaterialSets.Length == 0)
            {
                Debug.LogWarning("MaterialSets is null or empty");
                return;
            }
            for (int i = 0; i < MaterialSets.Length; i++)
            {
                if (MaterialSets[i] == null || MaterialSets[i].Renderers == null)
                {
                    Debug.LogWarning($"MaterialSet at index {i} or its Renderers is null");
                    continue;
                }
                if (MaterialSets[i].Materials == null || MaterialSets[i].Materials.Length == 0)
                {
                    Debug.LogWarning($"Materials array in MaterialSet at index {i} is null or empty");
                    continue;
                }
                // Cycle CurMaterialIndex within this set’s range
                int adjustedIndex = CurMaterialIndex % MaterialSets[i].Materials.Length;
                foreach (var renderer in MaterialSets[i].Renderers)
                {
                    if (renderer != null)
                    {
                        // Assigning renderer.material gives this renderer its own material
                        // instance rather than editing the shared asset.
                        renderer.material = MaterialSets[i].Materials[adjustedIndex];
                    }
                }
            }
        }

        [Serializable]
        public class MaterialSet
        {
            public Material[] Materials;  // Assign materials for this set in Inspector (e.g., mat1, mat2, mat3)
            public Renderer[] Renderers;  // Assign all renderers in Inspector for this set

        }
    }
}
