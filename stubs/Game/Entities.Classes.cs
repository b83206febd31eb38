// Stand-in for 7 Days to Die: entity classes (the kinds of entity, by id), with the junk drone and junk turret classes the game defines.
using System.Collections.Generic;

public partial class EntityClass
{
    // Entity classes by id; an unknown id finds null.
    public static readonly ClassList list = new ClassList();

    public static readonly FastTags<TagGroup.Global> droneTag = FastTags<TagGroup.Global>.Parse("drone");

    public static readonly int junkDroneClass = Register(new EntityClass { entityClassName = "entityJunkDrone", Tags = FastTags<TagGroup.Global>.Parse("drone,robot"), NavObject = "junk_drone", lootListAlive = "storage" });

    public static readonly int junkTurretClass = Register(new EntityClass { entityClassName = "entityJunkTurret", Tags = FastTags<TagGroup.Global>.Parse("turret,robot"), lootListAlive = "storage" });

    public string entityClassName;
    public FastTags<TagGroup.Global> Tags;
    public string NavObject;
    public bool bIsEnemyEntity;
    public string lootListAlive;

    // Adds a class under a hash of its name that stays the same from run to run; the result is its id.
    public static int Register(EntityClass _ec)
    {
        int id = 0;
        foreach (char c in _ec.entityClassName)
        {
            id = unchecked(id * 31 + c);
        }
        list.dict[id] = _ec;
        return id;
    }

    public partial class ClassList
    {
        public readonly Dictionary<int, EntityClass> dict = new Dictionary<int, EntityClass>();

        public EntityClass this[int _id] => dict.TryGetValue(_id, out EntityClass ec) ? ec : null;
    }
}
