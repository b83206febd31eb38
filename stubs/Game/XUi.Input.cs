// Stand-in for 7 Days to Die: the player's input action sets (GUI, vehicle, permanent), the stack of active action sets, and the cursor controller.
using System.Collections.Generic;

// One bound action; WasPressed holds for the frame in which it was pressed.
public partial class PlayerAction
{
    public readonly string Name;
    /// <summary>
    /// In this stub WasPressed is a plain field set by hand, while in InControl it is read-only and
    /// follows the bound input.
    /// </summary>
    public bool WasPressed;

    /// <summary>
    /// Takes no owning set, unlike InControl's constructor.
    /// </summary>
    public PlayerAction(string _name)
    {
        Name = _name;
    }
}

public partial class PlayerActionSet
{
    public bool Enabled = true;
    public object UserData;
}

public partial class PlayerActionsGUI : PlayerActionSet
{
    public readonly PlayerAction Cancel = new PlayerAction("GUI Cancel");
    public readonly PlayerAction BackButton = new PlayerAction("GUI Back");
}

public partial class PlayerActionsVehicle : PlayerActionSet
{
}

public partial class PlayerActionsPermanent : PlayerActionSet
{
}

public partial class PlayerActionsLocal : PlayerActionSet
{
    public readonly PlayerActionsVehicle VehicleActions = new PlayerActionsVehicle();
    public readonly PlayerActionsGUI GUIActions = new PlayerActionsGUI();
    public readonly PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public static partial class PlayerActionData
{
    // The action sets that a new action set works alongside.
    public partial class ActionSetUserData
    {
        public readonly PlayerActionsLocal LocalActions;
        public readonly PlayerActionSet[] BindingsConflictWithSet;

        public ActionSetUserData(PlayerActionsLocal _localActions, params PlayerActionSet[] _bindingsConflictWithSet)
        {
            LocalActions = _localActions;
            BindingsConflictWithSet = _bindingsConflictWithSet;
        }
    }
}

// The stack of action sets: only the top one is enabled.
public partial class ActionSetManager
{
    private readonly List<PlayerActionSet> stack = new List<PlayerActionSet>();

    public bool Empty => stack.Count == 0;

    public PlayerActionSet Top => stack.Count > 0 ? stack[stack.Count - 1] : null;

    public void Push(PlayerActionSet _set)
    {
        if (Top != null)
        {
            Top.Enabled = false;
        }
        stack.Add(_set);
        _set.Enabled = true;
    }

    public void Pop()
    {
        if (stack.Count == 0)
        {
            return;
        }
        PlayerActionSet top = Top;
        stack.RemoveAt(stack.Count - 1);
        top.Enabled = false;
        if (Top != null)
        {
            Top.Enabled = true;
        }
    }

    // Takes the set out of the stack wherever it is; the logging names say who asked.
    public void Remove(PlayerActionSet _set, int _logLevel = 0, string _caller = null)
    {
        if (_set == Top)
        {
            Pop();
            return;
        }
        if (stack.Remove(_set))
        {
            _set.Enabled = false;
        }
    }
}

public partial class CursorControllerAbs
{
    private bool hidden;

    public bool Locked;

    public bool GetCursorHidden()
    {
        return hidden;
    }

    public void SetCursorHidden(bool _hidden)
    {
        hidden = _hidden;
    }
}

public static partial class SoftCursor
{
    public static bool Visible;

    public static void SetCursorVisible(bool _visible)
    {
        Visible = _visible;
    }
}
