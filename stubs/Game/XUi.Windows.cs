// Stand-in for 7 Days to Die: the player's UI (XUi, LocalPlayerUI), its windows (radial menu, drone window, perks, power source stats), the window manager, HUD, GUI actions and trader dialog actions.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class XUi
{
    public LocalPlayerUI playerUI;
    public readonly XUiC_DragAndDropWindow DragAndDropWindow = new XUiC_DragAndDropWindow();
    public readonly XUiM_Recipes Recipes = new XUiM_Recipes();
    public readonly List<XUiWindowGroup> WindowGroups = new List<XUiWindowGroup>();

    public XUi()
    {
        PlayerInventory = new XUiM_PlayerInventory(this);
        DragAndDropWindow.xui = this;
    }

    // The controller of the window group with that name, or null.
    public XUiController FindWindowGroupByName(string _name)
    {
        foreach (XUiWindowGroup group in WindowGroups)
        {
            if (group.ID == _name)
            {
                return group.Controller;
            }
        }
        return CreateWindowGroupFromXml(_name);
    }

    // The window group of that name that the stand-in builds in code: the one there is, else a new empty one added.
    internal T GetOrAddWindowGroup<T>(string _id) where T : XUiController, new()
    {
        if (FindWindowGroupByName(_id) is T found)
        {
            return found;
        }
        var group = new T { xui = this };
        WindowGroups.Add(new XUiWindowGroup(_id, group));
        return group;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiWindowGroup group in WindowGroups)
        {
            if (group.Controller is T t)
            {
                return t;
            }
            T found = group.Controller.GetChildByType<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}

public partial class XUiM_Recipes
{
    // Called when what the tracked recipe needs may have changed; the tracker shows it again.
    public event Action OnTrackedRecipeChanged;

    public void RefreshTrackedRecipe()
    {
        OnTrackedRecipeChanged?.Invoke();
    }
}

public partial class XUiM_PlayerInventory : IInventory
{
    // Puts the stack onto equal stacks of the backpack from the start index on, without using empty slots.
    public (bool anyMoved, bool allMoved) TryStackItem(int _startIndex, ItemStack _itemStack)
    {
        return bag.TryStackItem(_startIndex, _itemStack);
    }

    public ItemStack[] GetBackpackItemStacks()
    {
        return Backpack;
    }

    public bool AddItem(ItemStack _itemStack, bool _playCollectSound)
    {
        return AddItem(_itemStack);
    }

    // Adds the stack only when all of it fits; otherwise nothing changes.
    public bool AddItemNoPartial(ItemStack _itemStack, bool _playCollectSound = true)
    {
        int max = _itemStack.itemValue.ItemClass?.Stacknumber ?? 1;
        int room = 0;
        foreach (ItemStack s in Backpack)
        {
            if (s.IsEmpty())
            {
                room += max;
            }
            else if (s.itemValue.type == _itemStack.itemValue.type)
            {
                room += System.Math.Max(0, max - s.count);
            }
        }
        if (room < _itemStack.count)
        {
            return false;
        }
        return AddItem(_itemStack);
    }
}

public partial class LocalPlayerUI
{
    private GUIWindowManager manager;

    // The UI's own objects (the in-game HUD sits here).
    private readonly GameObject uiRoot = CreateRoot();

    public readonly PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public readonly ActionSetManager ActionSetManager = new ActionSetManager();
    public readonly CursorControllerAbs CursorController = new CursorControllerAbs();

    public GUIWindowManager windowManager => manager ?? (manager = CreateWindowManager());

    // The UI of the world's primary (local) player.
    public static LocalPlayerUI GetUIForPrimaryPlayer()
    {
        EntityPlayerLocal player = GameManager.Instance.World?.GetPrimaryPlayer();
        return player != null ? player.PlayerUI : null;
    }

    public T GetComponentInChildren<T>(bool _includeInactive) where T : class
    {
        return uiRoot.GetComponentInChildren<T>(_includeInactive);
    }

    // The window manager lives on the UI's objects, so that it updates the open windows each frame.
    private GUIWindowManager CreateWindowManager()
    {
        GUIWindowManager created = uiRoot.AddComponent<GUIWindowManager>();
        created.playerUI = this;
        return created;
    }

    private static GameObject CreateRoot()
    {
        var root = new GameObject("LocalPlayerUI");
        root.AddComponent<NGuiWdwInGameHUD>();
        return root;
    }
}

public partial class GUIWindowManager : MonoBehaviour
{
    internal LocalPlayerUI playerUI;

    // Names of the open windows, and which of them are modal (a modal window also takes the cursor).
    private readonly List<string> openWindows = new List<string>();
    private readonly HashSet<string> modalWindows = new HashSet<string>();

    public bool HUDEnabled = true;

    // Each frame, the open window groups of the player's XUi update.
    private void Update()
    {
        foreach (string name in openWindows.ToArray())
        {
            playerUI?.xui?.FindWindowGroupByName(name)?.Update(Time.deltaTime);
        }
    }

    public bool IsHUDEnabled()
    {
        return HUDEnabled;
    }

    public bool IsWindowOpen(string _name)
    {
        return openWindows.Contains(_name);
    }

    public bool IsModalWindowOpen()
    {
        return openWindows.Exists(modalWindows.Contains);
    }

    public bool IsCursorWindowOpen()
    {
        return IsModalWindowOpen();
    }

    // Opens the window (group) by name; a window group of the player's XUi is opened with it.
    public void Open(string _name, bool _modal, bool _isNotAlreadyOpen = false, bool _bCloseAllOpenWindows = true)
    {
        if (IsWindowOpen(_name))
        {
            return;
        }
        if (_modal && _bCloseAllOpenWindows)
        {
            CloseAllOpenModalWindows(null, false);
        }
        openWindows.Add(_name);
        if (_modal)
        {
            modalWindows.Add(_name);
        }
        playerUI?.xui?.FindWindowGroupByName(_name)?.OnOpen();
    }

    public void Close(string _name)
    {
        if (!openWindows.Remove(_name))
        {
            return;
        }
        modalWindows.Remove(_name);
        playerUI?.xui?.FindWindowGroupByName(_name)?.OnClose();
    }

    public void Close(XUiWindowGroup _windowGroup, bool _fromEsc = false)
    {
        if (_windowGroup != null)
        {
            Close(_windowGroup.ID);
        }
    }

    public void CloseAllOpenModalWindows(string _exceptThisOne = null, bool _fromEsc = false)
    {
        foreach (string name in new List<string>(openWindows))
        {
            if (modalWindows.Contains(name) && name != _exceptThisOne)
            {
                Close(name);
            }
        }
    }
}

public partial class NGuiWdwInGameHUD : MonoBehaviour
{
    public bool showCrosshair = true;
}

public partial class XUiC_Radial : XUiController
{
    public abstract partial class RadialContextAbs
    {
    }

    public delegate void CommandHandlerDelegate(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context);

    public delegate bool RadialStillValidDelegate(XUiC_Radial _sender, RadialContextAbs _context);

    public readonly List<XUiC_RadialEntry> menuItem = new List<XUiC_RadialEntry>();
    public int selectionControllerButton = -1;
    public CommandHandlerDelegate commandHandler;
    public RadialContextAbs context;
    public int preSelectedCommandIndex = -1;
    public bool hasSpecialActionPriorToRadialVisibility;
    public RadialStillValidDelegate validCheckDelegate;

    // The windows that the main menu radial opens, by command index.
    private static readonly string[] menuWindows = { "backpack", "crafting", "character", "map", "quests", "skills" };

    public void ResetRadialEntries()
    {
        foreach (XUiC_RadialEntry entry in menuItem)
        {
            Children.Remove(entry);
        }
        menuItem.Clear();
    }

    public XUiC_RadialEntry CreateRadialEntry(int _commandIndex, string _icon, string _atlas = "UIAtlas", string _text = "", string _selectionText = "", bool _highlighted = false)
    {
        var entry = new XUiC_RadialEntry
        {
            CommandIndex = _commandIndex,
            SpriteName = _icon,
            AtlasName = _atlas,
            Text = _text,
            SelectionText = _selectionText,
            Highlighted = _highlighted,
        };
        entry.ViewComponent.ID = "radialEntry" + menuItem.Count;
        AddChild(entry);
        menuItem.Add(entry);
        return entry;
    }

    public void SetCommonData(int _selectionControllerButton, CommandHandlerDelegate _commandHandler, RadialContextAbs _context = null, int _preSelectedCommandIndex = -1, bool _hasSpecialActionPriorToRadialVisibility = false, RadialStillValidDelegate _validCheckDelegate = null)
    {
        selectionControllerButton = _selectionControllerButton;
        commandHandler = _commandHandler;
        context = _context;
        preSelectedCommandIndex = _preSelectedCommandIndex;
        hasSpecialActionPriorToRadialVisibility = _hasSpecialActionPriorToRadialVisibility;
        validCheckDelegate = _validCheckDelegate;
    }

    // The main menu radial: one entry for each of the player's main windows; DTIO adds its entries after them.
    public void SetupMenuData()
    {
        ResetRadialEntries();
        for (int i = 0; i < menuWindows.Length; i++)
        {
            CreateRadialEntry(i, "ui_game_symbol_" + menuWindows[i], "UIAtlas", string.Empty, Localization.Get("xui" + menuWindows[i]));
        }
        SetCommonData(-1, (_sender, _commandIndex, _context) => handleMenuCommand(_commandIndex));
    }

    // Opens the chosen main window in place of the radial.
    public void handleMenuCommand(int _commandIndex)
    {
        CloseRadial();
        if (_commandIndex >= 0 && _commandIndex < menuWindows.Length)
        {
            xui?.playerUI?.windowManager.Open(menuWindows[_commandIndex], true);
        }
    }

    // The quick actions radial of the local player; the game has none of its own here, DTIO adds its entries.
    public void SetupQuickActionsMenu(EntityPlayerLocal _epl)
    {
        ResetRadialEntries();
        SetCommonData(-1, (_sender, _commandIndex, _context) => HandleQuickActionsCommand(_commandIndex));
    }

    public void HandleQuickActionsCommand(int _commandIndex)
    {
        CloseRadial();
    }

    // The radial of an entity that the player looks at: one entry for each of the entity's enabled activation commands.
    public void SetCurrentEntityData(World _world, Entity _entity, EntityAlive _entityFocusing)
    {
        ResetRadialEntries();
        if (_entityFocusing is EntityPlayerLocal player)
        {
            _entity.UpdateActivationCommands(player);
        }
        EntityActivationCommand[] commands = _entity.GetActivationCommands();
        for (int i = 0; i < commands.Length; i++)
        {
            if (commands[i].enabled)
            {
                CreateRadialEntry(i, commands[i].icon, "UIAtlas", string.Empty, Localization.Get(commands[i].text));
            }
        }
        SetCommonData(-1, (_sender, _commandIndex, _context) => handleEntityCommand(_commandIndex, _context), new EntityRadialContext(_entity, _entityFocusing));
    }

    // Runs the chosen activation command on the entity.
    public void handleEntityCommand(int _commandIndex, RadialContextAbs _context)
    {
        CloseRadial();
        if (!(_context is EntityRadialContext entityContext))
        {
            return;
        }
        EntityActivationCommand[] commands = entityContext.Entity.GetActivationCommands();
        if (_commandIndex >= 0 && _commandIndex < commands.Length)
        {
            entityContext.Entity.OnEntityActivated(commands[_commandIndex], entityContext.EntityFocusing as EntityPlayerLocal);
        }
    }

    private void CloseRadial()
    {
        if (WindowGroup != null)
        {
            xui?.playerUI?.windowManager.Close(WindowGroup);
        }
    }

    public void SelectionEffect(XUiC_RadialEntry _entry, bool _selected)
    {
        if (_entry?.ViewComponent?.UiTransform != null)
        {
            _entry.ViewComponent.UiTransform.localScale = Vector3.one * (_selected ? 1.15f : 1f);
        }
    }

    public void ResetIconsScale()
    {
        foreach (XUiC_RadialEntry entry in menuItem)
        {
            SelectionEffect(entry, false);
        }
    }

    private sealed class EntityRadialContext : RadialContextAbs
    {
        public readonly Entity Entity;
        public readonly EntityAlive EntityFocusing;

        public EntityRadialContext(Entity _entity, EntityAlive _entityFocusing)
        {
            Entity = _entity;
            EntityFocusing = _entityFocusing;
        }
    }
}

public partial class XUiC_RadialEntry : XUiController
{
    public int CommandIndex;
    public string SpriteName;
    public string AtlasName;
    public string Text;
    public string SelectionText;
    public bool Highlighted;
}

public partial class XUiC_DroneWindowGroup : XUiController
{
    // The drone whose window is shown; set by whoever opens the window for it.
    public EntityDrone CurrentVehicleEntity;

    public override void OnOpen()
    {
        base.OnOpen();
        RefreshBindingsSelfAndChildren();
    }

    // Closing lets go of the drone.
    public override void OnClose()
    {
        base.OnClose();
        CurrentVehicleEntity = null;
    }
}

public partial class XUiC_SkillPerkLevel : XUiController
{
    public ProgressionValue CurrentSkill;
    public int Level;

    public override bool GetBindingValueInternal(ref string _value, string _bindingName)
    {
        if (_bindingName == "level")
        {
            _value = Level.ToString();
            return true;
        }
        return base.GetBindingValueInternal(ref _value, _bindingName);
    }

    // Buying the perk level raises the skill to this row's level.
    private void btnBuy_OnPress(XUiController _sender, int _mouseButton)
    {
        if (CurrentSkill == null || CurrentSkill.Level + 1 != Level)
        {
            return;
        }
        CurrentSkill.Level = Level;
        WindowGroup?.Controller?.SetAllChildrenDirty();
    }
}

public partial class XUiC_PowerSourceStats : XUiController
{
    public TileEntityPowerSource TileEntity;

    public override bool GetBindingValueInternal(ref string value, string bindingName)
    {
        PowerSource source = TileEntity != null ? TileEntity.GetPowerItem() as PowerSource : null;
        switch (bindingName)
        {
            case "maxoutput":
                value = source != null ? source.MaxOutput.ToString() : "0";
                return true;
            case "ison":
                value = (TileEntity != null && TileEntity.IsOn).ToString();
                return true;
        }
        return base.GetBindingValueInternal(ref value, bindingName);
    }
}

// A dialog choice that opens the trader's window of that kind.
public partial class DialogActionTrader
{
    public string ID;

    public void PerformAction(EntityPlayer player)
    {
        LocalPlayerUI ui = player is EntityPlayerLocal local ? LocalPlayerUI.GetUIForPlayer(local) : null;
        if (ui == null)
        {
            return;
        }
        ui.windowManager.Close("dialog");
        ui.windowManager.Open(string.IsNullOrEmpty(ID) ? "trader" : ID, true);
    }
}

public partial class XUiC_MessageBoxWindowGroup : XUiController
{
    public const string ID = "messageBox";

    public string Title = string.Empty;
    public string Text = string.Empty;
    public Action OnOk;

    // Shows a message with an OK button in the player's message box window.
    public static void ShowOk(XUi _xui, string _title, string _text, string _buttonText = "", Action _onOk = null, bool _openMainMenuOnClose = false, bool _modal = true, bool _bCloseAllOpenWindows = true)
    {
        XUiC_MessageBoxWindowGroup box = _xui.GetOrAddWindowGroup<XUiC_MessageBoxWindowGroup>(ID);
        box.Title = _title ?? string.Empty;
        box.Text = _text ?? string.Empty;
        box.OnOk = _onOk;
        _xui.playerUI?.windowManager.Open(ID, _modal, false, _bCloseAllOpenWindows);
    }
}
