/*
 * Block for the repair station. It appends five activation commands to the base ones and carries
 * them out through AutoRepairManager. Take picks the box up only when it is undamaged and its
 * storage is empty. Show and hide switch the recorded bounds flag and the land-claim bounds
 * helper. Check resources and scan area register the station first so the manager's lookups
 * succeed, then report through a tooltip. Removing the block clears the bounds flag and helper
 * except on a dedicated server.
 */
using System;
using UnityEngine;

public class BlockAutoRepairBox : BlockCompositeTileEntity
{
    /// <summary>
    /// A static array shared by every block. Its enabled flags are rewritten on each
    /// GetBlockActivationCommands call, and the fixed indices below depend on this order.
    /// </summary>
    private static readonly BlockActivationCommand[] modCmds =
    {
        new BlockActivationCommand("take", "hand", false),
        new BlockActivationCommand("show_bounds", "frames", false),
        new BlockActivationCommand("hide_bounds", "frames", false),
        new BlockActivationCommand("check_resources", "hammer", true),
        new BlockActivationCommand("scan_area", "wrench", true)
    };

    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        var baseCmds = base.GetBlockActivationCommands(_world, _blockValue, _blockPos, _entityFocusing);
        // A null base result is treated as empty, so the concatenation below still works.
        if (baseCmds == null) baseCmds = new BlockActivationCommand[0];

        bool isShowing = AutoRepairManager.IsShowingBounds(_blockPos);

        // Enable/disable state
        modCmds[0].enabled = this.CanPickup;     // take
        modCmds[1].enabled = !isShowing;          // show_bounds
        modCmds[2].enabled = isShowing;           // hide_bounds
        modCmds[3].enabled = true;                // check_resources
        modCmds[4].enabled = true;                // scan_area

        // The base commands come first, followed by the five mod commands.
        var combined = new BlockActivationCommand[baseCmds.Length + modCmds.Length];
        baseCmds.CopyTo(combined, 0);
        modCmds.CopyTo(combined, baseCmds.Length);
        return combined;
    }

    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        switch (_commandName)
        {
            // Checks run in order: damage, then storage contents, then inventory space. The block
            // becomes air only after the item was added.
            case "take":
                {
                    // Bloquer si la station est endommagée
                    if (_blockValue.damage > 0)
                    {
                        GameManager.ShowTooltip(_player, Localization.Get("autoRepairDamaged"), string.Empty, "ui_denied");
                        return false;
                    }

                    // Bloquer si la station contient des objets
                    var tileCheck = _world.GetTileEntity(_blockPos) as TileEntityComposite;
                    if (tileCheck != null)
                    {
                        var storage = tileCheck.GetFeature<TEFeatureStorage>();
                        if (storage != null && !storage.IsEmpty())
                        {
                            GameManager.ShowTooltip(_player, Localization.Get("autoRepairNotEmpty"), string.Empty, "ui_denied");
                            return false;
                        }
                    }

                    // The picked-up item is looked up by the block's own name.
                    var item = new ItemStack(ItemClass.GetItem(_blockValue.Block.GetBlockName()), 1);
                    if (LocalPlayerUI.GetUIForPlayer(_player).xui.PlayerInventory.AddItem(item))
                    {
                        // The bounds flag is cleared before the block is replaced with air.
                        AutoRepairManager.SetShowBounds(_blockPos, false);
                        _world.SetBlockRPC(_blockPos, BlockValue.Air);
                        return true;
                    }
                    GameManager.ShowTooltip(_player, "Inventory Full", string.Empty, "ui_denied");
                    return false;
                }
            case "show_bounds":
            case "hide_bounds":
                {
                    bool show = _commandName == "show_bounds";
                    AutoRepairManager.SetShowBounds(_blockPos, show);
                    // The helper is found by block position; when there is none, only the recorded
                    // flag changes.
                    Transform boundsHelper = LandClaimBoundsHelper.GetBoundsHelper(_blockPos.ToVector3());
                    if (boundsHelper != null)
                    {
                        boundsHelper.gameObject.SetActive(show);
                    }
                    return true;
                }
            case "check_resources":
                {
                    // Registration comes first because GetRequiredMaterialsString returns an empty
                    // string for unknown positions, which is then shown as the no-pending message.
                    AutoRepairManager.RegisterStation(_blockPos);
                    string message = AutoRepairManager.GetRequiredMaterialsString(_blockPos, _world as World);
                    if (string.IsNullOrEmpty(message)) message = Localization.Get("autoRepairNoPending");
                    GameManager.ShowTooltip(_player, message);
                    return true;
                }
            case "scan_area":
                {
                    AutoRepairManager.RegisterStation(_blockPos);
                    // Registering here lets a scan fill the queue even before the station's first
                    // tick.
                    int count = AutoRepairManager.ScanAreaForDamagedBlocks(_blockPos, _world as World);
                    string result = string.Format(Localization.Get("autoRepairScanResult"), count);
                    GameManager.ShowTooltip(_player, result);
                    return true;
                }
            default:
                // Commands not listed above go to the base block.
                return base.OnBlockActivated(_commandName, _world, _blockPos, _blockValue, _player);
        }
    }

    // Cleanup quand le bloc est détruit
    public override void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        // The base removal runs first. Any exception from the client-side cleanup is discarded so
        // the removal still completes.
        base.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);
        if (!GameManager.IsDedicatedServer)
        {
            try
            {
                AutoRepairManager.SetShowBounds(_blockPos, false);
                LandClaimBoundsHelper.RemoveBoundsHelper(_blockPos.ToVector3());
            }
            catch
            {
            }
        }
    }
}
