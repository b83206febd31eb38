/*
 * Keeps a static table of repair stations keyed by world position and drives repairs from it.
 * Damage notifications (OnBlockDamaged) and manual scans (ScanAreaForDamagedBlocks) push block
 * positions into the queue of every station whose cube contains them. ProcessRepair runs on each
 * storage tick, throttles by the station's interval and hands off to ProcessQueue, which repairs
 * at most one block per run and pays for it from the station's storage slots. A station must be
 * registered first, because the queue-filling and query methods return early for unknown
 * positions. A separate set records which stations currently show their bounds, and unregistering
 * clears that entry too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AutoRepairManager
{
    /// <summary>
    /// Shared by all stations and keyed by the station's block position, so two stations can never
    /// share one entry.
    /// </summary>
    public static Dictionary<Vector3i, AutoRepairData> ActiveStations = new Dictionary<Vector3i, AutoRepairData>();
    /// <summary>
    /// Independent of ActiveStations: SetShowBounds adds positions whether or not a station is
    /// registered there.
    /// </summary>
    private static HashSet<Vector3i> showingBoundsStations = new HashSet<Vector3i>();

    /// <summary>
    /// Does nothing for a known position, so calling it every tick keeps the existing queue and
    /// timer.
    /// </summary>
    public static void RegisterStation(Vector3i worldPos)
    {
        if (!ActiveStations.ContainsKey(worldPos))
        {
            ActiveStations[worldPos] = new AutoRepairData();
        }
    }

    /// <summary>
    /// The bounds flag is cleared only when the position was registered; an unregistered flagged
    /// position keeps its flag.
    /// </summary>
    public static void UnregisterStation(Vector3i worldPos)
    {
        if (ActiveStations.ContainsKey(worldPos))
        {
            ActiveStations.Remove(worldPos);
            showingBoundsStations.Remove(worldPos);
        }
    }

    public static bool IsShowingBounds(Vector3i pos)
    {
        return showingBoundsStations.Contains(pos);
    }

    public static void SetShowBounds(Vector3i pos, bool show)
    {
        if (show)
            showingBoundsStations.Add(pos);
        else
            showingBoundsStations.Remove(pos);
    }

    /// <summary>
    /// Returns an empty string for an unregistered station. It rereads every queued block, so
    /// entries repaired or removed since queuing add nothing. Item names are deduplicated, and no
    /// amounts are reported.
    /// </summary>
    public static string GetRequiredMaterialsString(Vector3i stationPos, World world)
    {
        if (!ActiveStations.TryGetValue(stationPos, out AutoRepairData data))
            return "";

        if (data.RepairQueue.Count == 0)
            return Localization.Get("autoRepairNoPending");

        var requiredNames = new HashSet<string>();

        // Parcourir la file d'attente pour trouver les besoins en matériaux
        foreach (var pos in data.RepairQueue)
        {
            BlockValue bv = world.GetBlock(pos);
            if (!bv.isair && bv.damage > 0 && bv.Block.RepairItems != null)
            {
                foreach (var item in bv.Block.RepairItems)
                {
                    requiredNames.Add(item.ItemName);
                }
            }
        }

        if (requiredNames.Count == 0)
            return Localization.Get("autoRepairNoMaterials");

        var materialsList = new List<string>();
        foreach (string itemName in requiredNames)
        {
            // When no item class exists, the raw item name is used as a localization key.
            var itemClass = ItemClass.GetItemClass(itemName);
            if (itemClass != null)
                materialsList.Add(itemClass.GetLocalizedItemName());
            else
                materialsList.Add(Localization.Get(itemName)); 
        }

        // The localized prefix is joined directly to the names, e.g. two names A and B give prefix
        // + "A, B".
        return Localization.Get("autoRepairResourcesNeeded") + string.Join(", ", materialsList);
    }

    // Appelé quand un bloc prend des dégâts (via le patch Harmony)
    public static void OnBlockDamaged(Vector3i blockPos, BlockValue blockValue)
    {
        // With no stations registered, damage anywhere is ignored at once.
        if (ActiveStations.Count == 0) return;

        Block block = blockValue.Block;
        // Ignorer les blocs non réparables (la nature, pas d'éléments de réparation)
        if (block == null || block.shape.IsTerrain() || block.RepairItems == null || block.RepairItems.Count == 0)
            return;

        // The range is a cube, not a sphere: with radius 20, a block offset by 20 on all three
        // axes is in range, while 21 on any one axis is not. Overlapping stations each queue the
        // same block.
        foreach (var entry in ActiveStations)
        {
            Vector3i stationPos = entry.Key;
            AutoRepairData data = entry.Value;

            int dx = Math.Abs(stationPos.x - blockPos.x);
            int dy = Math.Abs(stationPos.y - blockPos.y);
            int dz = Math.Abs(stationPos.z - blockPos.z);

            // Vérifier si le bloc est dans le rayon
            if (dx <= data.RepairRadius && dy <= data.RepairRadius && dz <= data.RepairRadius)
            {
                // Contains scans the whole queue, which keeps each position at most once per
                // station.
                if (!data.RepairQueue.Contains(blockPos))
                {
                    data.RepairQueue.Enqueue(blockPos);
                }
            }
        }
    }

    // Appelé à chaque Tick du TileEntity
    public static void ProcessRepair(TEFeatureStorage te, World world)
    {
        // The station is found through its tile entity's world position, so the manager looks up
        // the same key RegisterStation used.
        Vector3i stationPos = te.Parent.ToWorldPos();
        if (!ActiveStations.TryGetValue(stationPos, out AutoRepairData data))
            return;

        if (data.RepairQueue.Count > 0)
        {
            // Vérifier si la lune de sang est visible
            if (SkyManager.IsBloodMoonVisible())
            {
                return; // Arrêt de la réparation pendant les événements de l'Horde
            }

            // Vérifier le timer (Intervalle variable)
            if (Time.time >= data.repairTimer)
            {
                data.repairTimer = Time.time + data.RepairIntervalSeconds;

                ProcessQueue(te, world, data);
            }
        }
    }

    /// <summary>
    /// Visits at most as many entries as the queue held on entry, so blocks put back for missing
    /// materials are not retried in the same run. Air, undamaged and non-repairable entries are
    /// dropped. Example: queue [A, B, C], A lacks materials and goes to the back, B is repaired and
    /// the method returns, leaving [C, A].
    /// </summary>
    private static void ProcessQueue(TEFeatureStorage te, World world, AutoRepairData data)
    {
        int initialCount = data.RepairQueue.Count;
        int processed = 0;

        while (data.RepairQueue.Count > 0 && processed < initialCount)
        {
            processed++;
            Vector3i targetPos = data.RepairQueue.Dequeue();
            BlockValue bv = world.GetBlock(targetPos);

            if (bv.isair || bv.damage <= 0)
                continue; // Plus de dégâts ou disparu

            Block block = bv.Block;
            if (block.shape.IsTerrain() || block.RepairItems == null || block.RepairItems.Count == 0)
                continue;

            // Calcul du pourcentage de réparation à effectuer
            int rawDamage = bv.damage;
            // Example: damage 250 of MaxDamage 1000 gives 0.25; with an item Count of 10 and
            // ResourceScale 1, the cost is (int)2.5 = 2.
            float damageFraction = (float)rawDamage / block.MaxDamage;
            bool canRepair = true;
            Dictionary<string, int> requiredAmounts = new Dictionary<string, int>();
            var repairItems = block.RepairItems;

            // Gérer les blocs qui utilisent des mises à jour de maillage
            if (block.RepairItemsMeshDamage != null && block.RepairItemsMeshDamage.Count > 0)
            {
                // Once damage reaches MaxDamagePlusDowngrades, the mesh-damage list replaces the
                // normal one at full cost (fraction 1).
                if (bv.damage >= block.MaxDamagePlusDowngrades)
                {
                    // Utiliser des réparations de niveau inférieur à la place
                    damageFraction = 1f;
                    repairItems = block.RepairItemsMeshDamage;
                }
            }

            // Vérifier si la station a les matériaux suffisants
            foreach (var item in repairItems)
            {
                // The fraction is truncated toward zero, then raised to at least 1, so even one
                // point of damage costs one of every item.
                int requiredAmount = Utils.FastMax((int)(item.Count * damageFraction * block.ResourceScale), 1);
                requiredAmounts[item.ItemName] = requiredAmount;

                // Checking stops at the first short item, and nothing is consumed until every item
                // passes, so a repair is never partly paid.
                if (!HasEnoughItem(te, item.ItemName, requiredAmount))
                {
                    canRepair = false;
                    break;
                }
            }

            if (canRepair)
            {
                // Consommer les matériaux
                foreach (var req in requiredAmounts)
                {
                    // Only reached with every item checked, so requiredAmounts holds the full list
                    // here.
                    ConsumeItem(te, req.Key, req.Value);
                }

                // Réparer (des dégâts négatifs restaurent entièrement le bloc)
                block.DamageBlock(world, targetPos, bv, -rawDamage);
                // Stops after one repair, which limits each station to one block per interval.
                return;
            }
            else
            {
                // Manque de matériaux : on remet le bloc dans la file d'attente
                data.RepairQueue.Enqueue(targetPos);
            }
        }
    }

    // Helper pour trouver l'item (utilise ItemValue.type pour matcher les variantes de qualité)
    private static bool HasEnoughItem(TEFeatureStorage te, string itemName, int amount)
    {
        // An unknown item name gives false, so the block stays queued for good.
        ItemValue itemValue = ItemClass.GetItem(itemName);
        if (itemValue == null || itemValue.IsEmpty())
            return false;

        // Counts are summed over all slots whose item type matches, whatever their quality or
        // other ItemValue fields.
        int totalFound = 0;
        foreach (var stack in te.items)
        {
            if (stack != null && !stack.IsEmpty() && stack.itemValue.type == itemValue.type)
            {
                totalFound += stack.count;
            }
        }

        return totalFound >= amount;
    }

    /// <summary>
    /// Takes from slots in index order and empties each matching slot before moving on. Example:
    /// needing 5 with slots of 3 and 4, the first slot is emptied (2 left) and the second drops to
    /// 2.
    /// </summary>
    private static void ConsumeItem(TEFeatureStorage te, string itemName, int amount)
    {
        ItemValue itemValue = ItemClass.GetItem(itemName);
        if (itemValue == null || itemValue.IsEmpty()) return;

        int remainingToConsume = amount;

        for (int i = 0; i < te.items.Length; i++)
        {
            var stack = te.items[i];
            if (stack != null && !stack.IsEmpty() && stack.itemValue.type == itemValue.type)
            {
                if (stack.count >= remainingToConsume)
                {
                    stack.count -= remainingToConsume;
                    if (stack.count == 0)
                    {
                        // A slot brought to zero is replaced with a new empty stack rather than
                        // left as a zero-count stack.
                        te.items[i] = ItemStack.Empty.Clone();
                    }
                    remainingToConsume = 0;
                    break;
                }
                else
                {
                    remainingToConsume -= stack.count;
                    te.items[i] = ItemStack.Empty.Clone();
                }
            }
        }
        // The parent is marked modified only when at least one unit was taken.
        if (remainingToConsume < amount)
        {
            te.Parent.SetModified();
        }
    }

    // Scan l'aire et met les blocs abîmés dans la file d'attente
    public static int ScanAreaForDamagedBlocks(Vector3i stationPos, World world)
    {
        // Returns 0 for an unregistered station. It visits (2r+1)^3 positions, including the
        // station's own; radius 20 gives 41^3 = 68,921 block lookups, each after a scan of the
        // queue. The returned count covers only newly added positions.
        if (!ActiveStations.TryGetValue(stationPos, out AutoRepairData data))
            return 0;

        int count = 0;
        int radius = data.RepairRadius;

        for (int x = -radius; x <= radius; x++)
        {
            for (int y = -radius; y <= radius; y++)
            {
                for (int z = -radius; z <= radius; z++)
                {
                    Vector3i pos = new Vector3i(stationPos.x + x, stationPos.y + y, stationPos.z + z);
                    
                    if (!data.RepairQueue.Contains(pos))
                    {
                        BlockValue bv = world.GetBlock(pos);
                        if (!bv.isair && bv.damage > 0)
                        {
                            Block block = bv.Block;
                            if (block != null && !block.shape.IsTerrain() && block.RepairItems != null && block.RepairItems.Count > 0)
                            {
                                data.RepairQueue.Enqueue(pos);
                                count++;
                            }
                        }
                    }
                }
            }
        }
        return count;
    }
}
