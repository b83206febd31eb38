// Stand-in for 7 Days to Die: map markers (NavObject) and the manager that registers them for entities such as drones.
using System.Collections.Generic;

public partial class NavObject
{
    public readonly string NavObjectClassName;
    public readonly Entity TrackedEntity;

    public NavObject(string _className, Entity _entity)
    {
        NavObjectClassName = _className;
        TrackedEntity = _entity;
    }
}

public partial class NavObjectManager
{
    public static NavObjectManager Instance = new NavObjectManager();

    internal readonly List<NavObject> NavObjectList = new List<NavObject>();

    // An entity keeps one marker of a class: registering it again gives back the one it has.
    public NavObject RegisterNavObject(string _className, Entity _entity, string _overrideSprite = "", bool _hiddenOnCompass = false)
    {
        NavObject existing = NavObjectList.Find(n => n.NavObjectClassName == _className && n.TrackedEntity == _entity);
        if (existing != null)
        {
            return existing;
        }
        var navObject = new NavObject(_className, _entity);
        NavObjectList.Add(navObject);
        return navObject;
    }

    public void UnRegisterNavObject(NavObject _navObject)
    {
        NavObjectList.Remove(_navObject);
    }
}
