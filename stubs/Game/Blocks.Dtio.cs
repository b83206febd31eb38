// Stand-in for 7 Days to Die: what a block collides with (its Collide property), its material and whether its shape fills the cell.
using System;
using System.Collections.Generic;

public partial class MaterialBlock
{
    // The materials by id, as the game reads them from materials.xml.
    public static readonly Dictionary<string, MaterialBlock> materials = new Dictionary<string, MaterialBlock>(StringComparer.OrdinalIgnoreCase);

    public string SurfaceCategory;
}

public partial class BlockShape
{
    // A full cube fills its cell; a partial shape leaves space in it.
    public bool IsSolidSpace = true;
}

public partial class Block
{
    // The material named by the Material property; every block has one (materials not read from a file keep the defaults).
    public MaterialBlock blockMaterial
    {
        get
        {
            string id = Properties.GetString("Material");
            if (!MaterialBlock.materials.TryGetValue(id, out MaterialBlock m))
            {
                m = new MaterialBlock();
                MaterialBlock.materials[id] = m;
            }
            return m;
        }
    }

    public bool IsCollideMovement => Collides("movement");

    public bool IsCollideSight => Collides("sight");

    public bool IsCollideBullets => Collides("bullet");

    // The Collide property lists what the block stops ("movement,sight,bullet,..."); without it a block stops everything.
    private bool Collides(string _kind)
    {
        string collide = Properties.GetString("Collide");
        if (collide.Length == 0)
        {
            return true;
        }
        foreach (string part in collide.Split(','))
        {
            if (string.Equals(part.Trim(), _kind, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
