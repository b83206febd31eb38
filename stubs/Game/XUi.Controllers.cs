// Stand-in for 7 Days to Die: the XUi controller tree (controllers, views, window groups), kept as state with nothing drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public delegate void XUiEvent_OnScrollEventHandler(XUiController _sender, float _delta);

public partial class XUiController
{
    public XUi xui;
    public XUiController Parent;
    public XUiWindowGroup WindowGroup;
    public XUiView ViewComponent;
    public readonly List<XUiController> Children = new List<XUiController>();
    public bool IsDirty;

    public event XUiEvent_OnPressEventHandler OnPress;

    public event XUiEvent_OnScrollEventHandler OnScroll;

    // Every controller has its view; its id names it for GetChildById.
    public XUiController()
    {
        ViewComponent = new XUiView(GetType().Name) { Controller = this };
    }

    public virtual void Init()
    {
        foreach (XUiController child in Children)
        {
            child.Init();
        }
    }

    public virtual void OnOpen()
    {
        IsDirty = true;
        foreach (XUiController child in Children)
        {
            child.OnOpen();
        }
    }

    public virtual void OnClose()
    {
        foreach (XUiController child in Children)
        {
            child.OnClose();
        }
    }

    public virtual void Update(float _dt)
    {
        foreach (XUiController child in Children)
        {
            child.Update(_dt);
        }
    }

    // The value a {binding} in the window's XML shows; false when this controller does not know the name.
    public virtual bool GetBindingValueInternal(ref string _value, string _bindingName)
    {
        return false;
    }

    // Fills the view's bound values again (the stand-in keeps the last values per binding name).
    public void RefreshBindings(bool _forceAll = false)
    {
        if (ViewComponent == null)
        {
            return;
        }
        foreach (string name in new List<string>(ViewComponent.BindingValues.Keys))
        {
            string value = string.Empty;
            if (GetBindingValueInternal(ref value, name))
            {
                ViewComponent.BindingValues[name] = value;
            }
        }
        IsDirty = false;
    }

    public void RefreshBindingsSelfAndChildren()
    {
        RefreshBindings(true);
        foreach (XUiController child in Children)
        {
            child.RefreshBindingsSelfAndChildren();
        }
    }

    public void SetAllChildrenDirty(bool _includeViewComponents = false)
    {
        foreach (XUiController child in Children)
        {
            child.IsDirty = true;
            child.SetAllChildrenDirty(_includeViewComponents);
        }
    }

    // The child and everything below it join this controller's XUi and window group.
    public void AddChild(XUiController _child)
    {
        _child.Parent = this;
        Children.Add(_child);
        _child.JoinTree(xui, WindowGroup);
    }

    internal void JoinTree(XUi _xui, XUiWindowGroup _windowGroup)
    {
        xui = _xui ?? xui;
        WindowGroup = _windowGroup ?? WindowGroup;
        foreach (XUiController child in Children)
        {
            child.JoinTree(xui, WindowGroup);
        }
    }

    // Depth first, this controller's children and theirs.
    public XUiController GetChildById(string _id)
    {
        foreach (XUiController child in Children)
        {
            if (child.ViewComponent != null && child.ViewComponent.ID == _id)
            {
                return child;
            }
            XUiController found = child.GetChildById(_id);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiController child in Children)
        {
            if (child is T t)
            {
                return t;
            }
            T found = child.GetChildByType<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public T GetParentByType<T>() where T : XUiController
    {
        for (XUiController c = Parent; c != null; c = c.Parent)
        {
            if (c is T t)
            {
                return t;
            }
        }
        return null;
    }
}

public partial class XUiView
{
    public string ID;
    public XUiController Controller;
    public bool IsSnappable = true;
    public Transform UiTransform;

    // A hidden view's object is inactive.
    public bool IsVisible
    {
        get => UiTransform.gameObject.activeSelf;
        set => UiTransform.gameObject.SetActive(value);
    }

    // The last value shown for each binding name of the view's XML.
    public readonly Dictionary<string, string> BindingValues = new Dictionary<string, string>();

    public XUiView(string _id)
    {
        ID = _id;
        UiTransform = new GameObject(_id).transform;
    }
}

public partial class XUiV_Label : XUiView
{
    public string Text = string.Empty;

    public XUiV_Label(string _id) : base(_id)
    {
    }
}

public partial class XUiV_Sprite : XUiView
{
    public string SpriteName = string.Empty;
    public string UIAtlas = string.Empty;
    public Color Color = Color.white;

    // What the sprite shows once applied (the atlas and sprite names, and its colour).
    public string AppliedAtlas = string.Empty;
    public string AppliedSprite = string.Empty;
    public Color AppliedColor = Color.white;

    public XUiV_Sprite(string _id) : base(_id)
    {
    }

    public void applyAtlasAndSprite(bool _force = false)
    {
        AppliedAtlas = UIAtlas;
        AppliedSprite = SpriteName;
    }

    public void SetColorImmediately(Color _color)
    {
        Color = _color;
        AppliedColor = _color;
    }
}

public partial class XUiV_Grid : XUiView
{
    public int Columns;
    public int Rows;

    public XUiV_Grid(string _id) : base(_id)
    {
    }
}

public partial class XUiV_Window : XUiView
{
    public int Height;

    public XUiV_Window(string _id) : base(_id)
    {
    }
}

public partial class XUiWindowGroup
{
    public string ID;
    public XUiController Controller;

    public XUiWindowGroup(string _id, XUiController _controller)
    {
        ID = _id;
        Controller = _controller;
        _controller.JoinTree(_controller.xui, this);
    }
}

public partial class XUiC_SimpleButton : XUiController
{
    public string Text = string.Empty;

    // A press on the button's view is the button's press.
    public event XUiEvent_OnPressEventHandler OnPressed;

    public XUiC_SimpleButton()
    {
        OnPress += (_sender, _mouseButton) => OnPressed?.Invoke(this, _mouseButton);
    }
}

public delegate void XUiEvent_InputOnChangedEventHandler(XUiController _sender, string _text, bool _changeFromCode);

public delegate void XUiEvent_InputOnSubmitEventHandler(XUiController _sender, string _text);

public partial class XUiC_TextInput : XUiController
{
    private string text = string.Empty;

    public event XUiEvent_InputOnChangedEventHandler OnChangeHandler;

    public event XUiEvent_InputOnSubmitEventHandler OnSubmitHandler;

    public string Text
    {
        get => text;
        set => text = value ?? string.Empty;
    }

    public void TriggerOnChangeHandler(bool _changeFromCode)
    {
        OnChangeHandler?.Invoke(this, text, _changeFromCode);
    }
}

public partial class XUiC_DragAndDropWindow : XUiController
{
    // The stack the player is dragging; empty when nothing is held.
    public ItemStack CurrentStack = ItemStack.Empty.Clone();

    // The held stack goes back into the player's inventory; what does not fit stays held.
    public void PlaceItemBackInInventory()
    {
        if (CurrentStack == null || CurrentStack.IsEmpty())
        {
            return;
        }
        ItemStack stack = CurrentStack.Clone();
        xui.PlayerInventory.AddItem(stack);
        CurrentStack = stack.count > 0 ? stack : ItemStack.Empty.Clone();
    }
}

