// Stand-in for 7 Days to Die: the game manager's pause and cursor state, its prefab decorator, persistent player list and loot manager, item drops and particle effects, and the connection's client role.
using System.Collections.Generic;
using UnityEngine;

public partial class GameManager
{
    public LootManager lootManager = new LootManager();
    public bool gamePaused;

    private bool cursorEnabledOverride;
    private readonly DynamicPrefabDecorator prefabDecorator = new DynamicPrefabDecorator();
    private readonly PersistentPlayerList persistentPlayers = new PersistentPlayerList();

    // The particle effects spawned on this client, with the entity each is attached to.
    public readonly List<(ParticleEffect effect, int entityId)> spawnedParticleEffects = new List<(ParticleEffect, int)>();

    // Counts the local player's inventory changes, so that the UI knows to refresh.
    public int localPlayerInventoryChanges;

    // A tooltip shown now or queued, pinned or for a time; what it says is kept as the last tooltip.
    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately, bool _pinTooltip, float _timeout)
    {
        ShowTooltip(_player, _text);
    }

    public bool IsPaused()
    {
        return gamePaused;
    }

    public bool GetCursorEnabledOverride()
    {
        return cursorEnabledOverride;
    }

    public void SetCursorEnabledOverride(bool _bOverrideOn, bool _bOverrideState)
    {
        cursorEnabledOverride = _bOverrideOn && _bOverrideState;
    }

    public bool isAnyCursorWindowOpen(LocalPlayerUI _ui = null)
    {
        LocalPlayerUI ui = _ui ?? LocalPlayerUI.GetUIForPrimaryPlayer();
        return ui != null && ui.windowManager.IsCursorWindowOpen();
    }

    public DynamicPrefabDecorator GetDynamicPrefabDecorator()
    {
        return prefabDecorator;
    }

    public PersistentPlayerList GetPersistentPlayerList()
    {
        return persistentPlayers;
    }

    public void LocalPlayerInventoryChanged()
    {
        localPlayerInventoryChanges++;
    }

    public void SpawnParticleEffectClient(ParticleEffect _pe, int _entityThatCausedIt)
    {
        spawnedParticleEffects.Add((_pe, _entityThatCausedIt));
    }

    // The stack drops into the world as an item entity at the position.
    public void ItemDropServer(ItemStack _itemStack, Vector3 _dropPos, Vector3 _randomPosAdd, int _entityId = -1, float _lifetime = 60f, bool _bDropPosIsRelativeToHead = false)
    {
        var item = new EntityItem
        {
            entityId = EntityFactory.nextEntityID++,
            itemStack = _itemStack.Clone(),
            position = _dropPos + _randomPosAdd,
            lifetime = _lifetime,
            belongsPlayerId = _entityId,
        };
        World.SpawnEntityInWorld(item);
    }
}

// An item stack lying in the world.
public partial class EntityItem : Entity
{
    public ItemStack itemStack;
    public float lifetime;
}

public static partial class EntityFactory
{
    // The id the next spawned entity gets.
    public static int nextEntityID = 1;
}

public partial class ConnectionManager
{
    // A client is connected to a remote server; a host or a single player game is the server.
    public bool IsClient => !IsServer;
}
