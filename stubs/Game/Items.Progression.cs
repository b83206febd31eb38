// Stand-in for 7 Days to Die: skills and perks (progression classes and a player's levels in them) and what unlocks a recipe.
using System;
using System.Collections.Generic;

public partial class ProgressionClass
{
    public string Name;
    public int MinLevel;
    public int MaxLevel = 1;
}

// One entity's level in a skill or perk.
public partial class ProgressionValue
{
    public string Name;
    public int Level;
    public ProgressionClass ProgressionClass;

    public int MaxLevel => ProgressionClass?.MaxLevel ?? int.MaxValue;

    // The level that counts: the bought level, within the class's bounds.
    public int CalculatedLevel(EntityAlive _ea)
    {
        return Math.Max(ProgressionClass?.MinLevel ?? 0, Math.Min(Level, MaxLevel));
    }

    // The next level can be bought, one at a time, up to the class's maximum.
    public bool CanPurchase(EntityAlive _ea, int _level)
    {
        return _ea != null && _level == Level + 1 && _level <= MaxLevel;
    }
}

// A recipe is unlocked by a level in a perk.
public partial class RecipeUnlockData
{
    public ProgressionClass Perk;
    public int Level = 1;

    // "current/required" for the player's level in the perk.
    public string GetLevel(EntityPlayerLocal player, string recipeName)
    {
        if (Perk == null || player == null || player.Progression == null)
        {
            return string.Empty;
        }
        return player.Progression.GetProgressionValue(Perk.Name).Level + "/" + Level;
    }
}

// How to craft an item.
public partial class Recipe
{
    public string itemName;
}
