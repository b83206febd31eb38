// Stand-in for 7 Days to Die: zombies (the enemy entity class and entity) and the factory that makes an entity of a class.
using UnityEngine;

public partial class EntityClass
{
    // A walker zombie, one of the game's enemy classes.
    public static readonly int zombieClass = Register(new EntityClass { entityClassName = "zombieBoe", Tags = FastTags<TagGroup.Global>.Parse("zombie,walker"), bIsEnemyEntity = true });
}

public partial class EntityZombie : EntityEnemy
{
}

public static partial class EntityFactory
{
    // A new entity of the class at the position, with the next free id; the caller spawns it in the world. Enemy classes make zombies.
    public static Entity CreateEntity(int _et, Vector3 _transformPos)
    {
        EntityClass ec = EntityClass.list[_et];
        var go = new GameObject(ec != null ? ec.entityClassName : "entity");
        // Here every enemy class gives an EntityZombie; the game uses the class's own type.
        Entity entity = ec != null && ec.bIsEnemyEntity ? go.AddComponent<EntityZombie>() : go.AddComponent<EntityAlive>();
        entity.entityId = nextEntityID++;
        entity.entityClass = _et;
        entity.position = _transformPos;
        if (entity is EntityAlive alive)
        {
            // The body that rounds hit: a box the height of the entity, standing on its feet.
            BoxCollider body = go.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, alive.height * 0.5f, 0f);
            body.size = new Vector3(0.6f, alive.height, 0.6f);
            go.tag = "E_BP_Body";
        }
        return entity;
    }
}
