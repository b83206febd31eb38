using HarmonyLib;

public class ModInit : IModApi
{
    /// <summary>
    /// Harmony id is the mod name. PatchAll applies every [HarmonyPatch] class in this assembly.
    /// </summary>
    public void InitMod(Mod _modInstance)
    {
        Log.Out(" Loading Auto-Repair Box Mod...");
        
        // Initialise et patch avec Harmony
        Harmony harmony = new Harmony(_modInstance.Name);
        harmony.PatchAll();
        
        Log.Out(" Auto-Repair Box Mod Loaded Successfully!");
    }
}

// Patch Harmony pour intercepter les dégâts sur tous les blocs
[HarmonyPatch(typeof(Block), "DamageBlock")]
public class Patch_Block_DamageBlock
{
    // Postfix s'exécute après que le dégât soit appliqué
    public static void Postfix(WorldBase _world, BlockValueRef _blockValueRef, BlockValue _blockValue, int _damagePoints)
    {
        // Only real damage queues a block. Repairs pass negative points and are ignored.
        if (_damagePoints > 0)
        {
            AutoRepairManager.OnBlockDamaged((Vector3i)_blockValueRef, _blockValue);
        }
    }
}

// Patch Harmony pour tracker les TileEntities partout dans le monde à chaque tick de jeu
[HarmonyPatch(typeof(TEFeatureStorage), "UpdateTick")]
public class Patch_TEFeatureStorage_UpdateTick
{
    public static void Postfix(TEFeatureStorage __instance, World _world)
    {
        // Repairs run only on the server, so clients never consume items or change blocks.
        if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            return;

        var blockValue = __instance.Parent.blockValue;
        if (blockValue.Block != null)
        {
            if (blockValue.Block.Properties.Values.ContainsKey("IsAutoRepair"))
            {
                // Registering each tick restores stations that exist in a loaded world. Only the
                // presence of IsAutoRepair is checked, not its value.
                AutoRepairManager.RegisterStation(__instance.Parent.ToWorldPos());
                AutoRepairManager.ProcessRepair(__instance, _world);
            }
        }
    }
}

// Patch Harmony pour le TileEntity.OnDestroy (nettoie la file d'attente)
[HarmonyPatch(typeof(TileEntity), "OnDestroy")]
public class Patch_TileEntity_OnDestroy
{
    public static void Postfix(TileEntity __instance)
    {
        var tileComp = __instance as TileEntityComposite;
        // Only tile entities still attached to a chunk are unregistered.
        if (tileComp != null && tileComp.GetChunk() != null)
        {
            var blockValue = tileComp.blockValue;
            if (blockValue.Block != null)
            {
                if (blockValue.Block.Properties.Values.ContainsKey("IsAutoRepair"))
                {
                    AutoRepairManager.UnregisterStation(tileComp.ToWorldPos());
                }
            }
        }
    }
}
