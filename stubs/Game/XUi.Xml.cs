// Stand-in for 7 Days to Die: window groups built from the mods' Config/XUi (xui.xml names each group's windows, windows.xml each window's controller and its named children), kept as controllers with nothing drawn.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public partial class XUi
{
    // Names that no mod's XUi defines, so that they are not looked up again.
    private readonly System.Collections.Generic.HashSet<string> undefinedWindowGroups = new System.Collections.Generic.HashSet<string>();

    // Builds the window group of that name from the loaded mods' XUi files; null when no mod names it.
    private XUiController CreateWindowGroupFromXml(string _name)
    {
        if (_name == null || undefinedWindowGroups.Contains(_name))
        {
            return null;
        }
        foreach (Mod mod in ModManager.LoadedMods)
        {
            string folder = Path.Combine(mod.Path, "Config", "XUi");
            string groups = Path.Combine(folder, "xui.xml");
            string windows = Path.Combine(folder, "windows.xml");
            if (!File.Exists(groups) || !File.Exists(windows))
            {
                continue;
            }
            XElement group = XDocument.Load(groups).Descendants("window_group").FirstOrDefault(g => (string)g.Attribute("name") == _name);
            if (group == null)
            {
                continue;
            }
            XDocument windowsXml = XDocument.Load(windows);
            var groupController = new XUiController { xui = this };
            groupController.ViewComponent.ID = _name;
            var windowGroup = new XUiWindowGroup(_name, groupController);
            foreach (XElement windowRef in group.Elements("window"))
            {
                XElement window = windowsXml.Descendants("window").FirstOrDefault(w => (string)w.Attribute("name") == (string)windowRef.Attribute("name"));
                if (window != null)
                {
                    groupController.AddChild(CreateControllerFromXml(window, mod));
                }
            }
            WindowGroups.Add(windowGroup);
            groupController.Init();
            return groupController;
        }
        undefinedWindowGroups.Add(_name);
        return null;
    }

    // Adds to the game's window of that name the elements that the loaded mods' windows.xml append to it
    // (<append xpath="/windows/window[@name='...']">).
    internal void AppendModWindowChildren(string _windowName, XUiController _window)
    {
        string xpath = "/windows/window[@name='" + _windowName + "']";
        foreach (Mod mod in ModManager.LoadedMods)
        {
            string windows = Path.Combine(mod.Path, "Config", "XUi", "windows.xml");
            if (!File.Exists(windows))
            {
                continue;
            }
            foreach (XElement append in XDocument.Load(windows).Root.Elements("append").Where(a => ((string)a.Attribute("xpath") ?? string.Empty).Replace('"', '\'') == xpath))
            {
                foreach (XElement child in append.Elements())
                {
                    _window.AddChild(CreateControllerFromXml(child, mod));
                }
            }
        }
    }

    // An element's controller: its controller attribute names the class (the game's XUiC_<name>, or a mod's
    // "Namespace.Class, Assembly"); a label or sprite without one gets its view of that kind.
    private static XUiController CreateControllerFromXml(XElement _e, Mod _mod)
    {
        string controllerName = (string)_e.Attribute("controller");
        string id = (string)_e.Attribute("name") ?? _e.Name.LocalName;
        XUiController controller;
        if (!string.IsNullOrEmpty(controllerName))
        {
            string typeName = controllerName.Split(',')[0].Trim();
            Type type = _mod.MainAssembly?.GetType(typeName) ?? typeof(XUi).Assembly.GetType(typeName) ?? typeof(XUi).Assembly.GetType("XUiC_" + typeName);
            controller = type != null ? (XUiController)Activator.CreateInstance(type) : new XUiController();
            controller.ViewComponent.ID = id;
        }
        else
        {
            controller = new XUiController();
            switch (_e.Name.LocalName)
            {
                case "label":
                    controller.ViewComponent = new XUiV_Label(id) { Controller = controller };
                    break;
                case "sprite":
                    controller.ViewComponent = new XUiV_Sprite(id) { Controller = controller };
                    break;
                default:
                    controller.ViewComponent.ID = id;
                    break;
            }
        }
        foreach (XElement child in _e.Elements())
        {
            controller.AddChild(CreateControllerFromXml(child, _mod));
        }
        return controller;
    }
}

public partial class XUiController
{
    // A click on the controller's view.
    public void Pressed(int _mouseButton)
    {
        OnPress?.Invoke(this, _mouseButton);
    }
}
