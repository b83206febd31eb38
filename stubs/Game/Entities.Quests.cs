// Stand-in for 7 Days to Die: a player's quest journal, quests and their objectives (fetch from a container, dig up a treasure chest).
using System.Collections.Generic;

public partial class QuestJournal
{
    public readonly List<Quest> quests = new List<Quest>();
}

public partial class Quest
{
    public QuestState CurrentState = QuestState.NotStarted;
    public byte CurrentPhase = 1;
    public readonly List<BaseObjective> Objectives = new List<BaseObjective>();

    public enum QuestState
    {
        NotStarted,
        InProgress,
        Completed,
    }
}

// One step of a quest; phase 0 belongs to every phase.
public abstract partial class BaseObjective
{
    public byte Phase;
    public bool Complete;
    public byte CurrentValue;
}

// Fetch items from a container the quest placed.
public partial class ObjectiveFetchFromContainer : BaseObjective
{
    public Vector3i lootContainerPos;
    public string defaultContainer;
}

// Dig up a buried chest somewhere within a shrinking radius.
public partial class ObjectiveTreasureChest : BaseObjective
{
    public Vector3i neededContainerLocation;
    public BlockValue expectedBlockValue;
    public float currentDistance;
    public float CurrentRadius;
}
