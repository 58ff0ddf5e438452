/*
 * Keeps every slot of the clip's round array filled by copying the last loaded round into empty
 * slots, both on Awake and on spawn-lock copies. When duplicated from a spawn lock, it lets the
 * base create the object and then writes the round type, fresh copies of the rounds, capacity and
 * count onto the copy before refreshing its display. The round type goes into the flag dictionary
 * as an integer and is read back only when it parses to a defined enum member.
 */
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace Dravirix
{
    // Speedloader clip that keeps every round slot populated and carries its round type
    // through spawn-lock duplication and flag serialisation.
    public class UniversalSpeedloaderClip : FVRFireArmClip
    {
        /// <summary>
        /// Key holding the round type's integer value in the flag dictionary.
        /// </summary>
        public const string FlagRoundType = "UniversalSpeedloaderRoundType";

        // Fill any null slots with a copy of the last loaded round found within the current
        // round count; if none exists, the slot gets a blank round.
        public void EnsureNoNullRoundSlots()
        {
            if (LoadedRounds == null) return;
            FVRFireArmClip.FVRLoadedRound source = null;
            // The source search only covers the first m_numRounds slots; e.g. count 3 with slots
            // [A, null, B, null, null] picks B at index 2.
            int loadedUpTo = Mathf.Min(m_numRounds, LoadedRounds.Length);
            for (int j = loadedUpTo - 1; j >= 0; j--)
            {
                if (LoadedRounds[j] != null) { source = LoadedRounds[j]; break; }
            }
            // The fill covers the whole array, including slots past m_numRounds, so in the example
            // indices 1, 3 and 4 all receive B's fields.
            for (int i = 0; i < LoadedRounds.Length; i++)
            {
                if (LoadedRounds[i] != null) continue;
                // With no source, the new round keeps its default field values.
                FVRFireArmClip.FVRLoadedRound newRound = new FVRFireArmClip.FVRLoadedRound();
                if (source != null)
                {
                    newRound.LR_Class = source.LR_Class;
                    newRound.LR_Mesh = source.LR_Mesh;
                    newRound.LR_Material = source.LR_Material;
                    newRound.LR_ObjectWrapper = source.LR_ObjectWrapper;
                    newRound.LR_ProjectilePrefab = source.LR_ProjectilePrefab;
                }
                LoadedRounds[i] = newRound;
            }
        }

        public override void Awake()
        {
            base.Awake();
            // Runs after base.Awake so the fill sees the array and count the base leaves.
            EnsureNoNullRoundSlots();
        }

        // ---------------------------------------------------------------------
        // Duplication (spawn lock)
        //
        // The base duplicate is kept as is; the round type, the loaded rounds and the
        // capacity are copied onto the result afterwards.
        // ---------------------------------------------------------------------
        public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            GameObject spawn;
            try
            {
                spawn = base.DuplicateFromSpawnLock(hand);
            }
            catch (System.Exception base_ex)
            {
                // The exception is logged and swallowed, so the caller gets null just as when the
                // base returns null.
                Debug.LogError("[Speedloader] spawn-lock duplicate threw: " + base_ex);
                return null;
            }
            if (spawn == null) return null;

            UniversalSpeedloaderClip copy = spawn.GetComponent<UniversalSpeedloaderClip>();
            // Skipping the case where the base hands back this same component avoids overwriting
            // the source's own state.
            if (copy == null || object.ReferenceEquals(copy, this)) return spawn;

            // A copy from a different prefab is reported, but still returned.
            FVRObject srcWrapper = ObjectWrapper;
            FVRObject copyWrapper = copy.ObjectWrapper;
            if (srcWrapper != null && copyWrapper != null && srcWrapper.ItemID != copyWrapper.ItemID)
                Debug.LogError("[Speedloader] spawn-lock copy came from a different prefab ("
                    + srcWrapper.ItemID + " -> " + copyWrapper.ItemID + "): check this prefab's ObjectWrapper link");

            copy.RoundType = RoundType;
            int srcCap = LoadedRounds == null ? 0 : LoadedRounds.Length;
            // Capacity is at least 1 and never below the count or source length, e.g. capacity 0,
            // count 5, array length 8 gives max(1, 0) = 1, then 5, then 8.
            int wantedCap = Mathf.Max(Mathf.Max(1, m_capacity), m_numRounds);
            wantedCap = Mathf.Max(wantedCap, srcCap);
            FVRFireArmClip.FVRLoadedRound[] roundsCopy = new FVRFireArmClip.FVRLoadedRound[wantedCap];
            // Null source slots stay null here; EnsureNoNullRoundSlots fills them below.
            for (int i = 0; i < srcCap && i < wantedCap; i++)
            {
                FVRFireArmClip.FVRLoadedRound r = LoadedRounds[i];
                if (r == null) continue;
                // New round objects mean the copy and source never share a round instance.
                FVRFireArmClip.FVRLoadedRound c = new FVRFireArmClip.FVRLoadedRound();
                c.LR_Class = r.LR_Class;
                c.LR_Mesh = r.LR_Mesh;
                c.LR_Material = r.LR_Material;
                c.LR_ObjectWrapper = r.LR_ObjectWrapper;
                c.LR_ProjectilePrefab = r.LR_ProjectilePrefab;
                roundsCopy[i] = c;
            }
            copy.LoadedRounds = roundsCopy;
            copy.m_capacity = wantedCap;
            // Since wantedCap is already at least m_numRounds, the clamp only changes a negative
            // count.
            copy.m_numRounds = Mathf.Clamp(m_numRounds, 0, wantedCap);
            // Must come after LoadedRounds and m_numRounds are set, because it reads both.
            copy.EnsureNoNullRoundSlots();
            NewSpeedloaderSystem srcSystem = GetComponent<NewSpeedloaderSystem>();
            NewSpeedloaderSystem copySystem = spawn.GetComponent<NewSpeedloaderSystem>();
            if (srcSystem != null && copySystem != null) copySystem.InheritFrom(srcSystem);
            // The display is refreshed last, once the rounds and count are final.
            copy.UpdateBulletDisplay();
            return spawn;
        }

        // ---------------------------------------------------------------------
        // RoundType serialisation.
        // ---------------------------------------------------------------------
        public override Dictionary<string, string> GetFlagDic()
        {
            Dictionary<string, string> flags = base.GetFlagDic();
            // A value the base already wrote under this key is left as it is.
            if (flags != null && !flags.ContainsKey(FlagRoundType))
                flags.Add(FlagRoundType, ((int)RoundType).ToString());
            return flags;
        }

        public override void ConfigureFromFlagDic(Dictionary<string, string> f)
        {
            // The base configures first even when f is null.
            base.ConfigureFromFlagDic(f);
            if (f == null) return;
            string flagValue;
            if (!f.TryGetValue(FlagRoundType, out flagValue) || string.IsNullOrEmpty(flagValue)) return;
            int typeIndex;
            // Missing, empty or non-numeric values leave RoundType unchanged.
            if (!int.TryParse(flagValue, out typeIndex)) return;
            FireArmRoundType loadedType = (FireArmRoundType)typeIndex;
            // Integers with no named enum member are ignored rather than cast into RoundType.
            if (System.Enum.IsDefined(typeof(FireArmRoundType), loadedType))
                RoundType = loadedType;
        }
    }

}
