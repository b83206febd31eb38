// Stand-in for 7 Days to Die: the game's triggered-effect actions that work on the event's own entity or the other one, and ModifyCVar.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

// An action that works on targets: the event's Self (target="self", the default) or its Other (target="other").
public abstract partial class MinEventActionTargetedBase : MinEventActionBase
{
    public enum TargetTypes
    {
        self,
        other
    }

    public TargetTypes targetType;
    public readonly List<EntityAlive> targets = new List<EntityAlive>();

    // Runs only when the event has the entity it is aimed at.
    public override bool CanExecute(MinEventTypes _eventType, MinEventParams _params)
    {
        if (!base.CanExecute(_eventType, _params))
        {
            return false;
        }
        targets.Clear();
        EntityAlive target = targetType == TargetTypes.other ? _params.Other : _params.Self;
        if (target != null)
        {
            targets.Add(target);
        }
        return targets.Count > 0;
    }

    public override bool ParseXmlAttribute(XAttribute _attribute)
    {
        if (_attribute.Name.LocalName == "target")
        {
            return Enum.TryParse(_attribute.Value, true, out targetType);
        }
        return base.ParseXmlAttribute(_attribute);
    }
}

// Changes a custom variable of each target: set, add, subtract, multiply or divide by the value.
public partial class MinEventActionModifyCVar : MinEventActionTargetedBase
{
    public enum OperationTypes
    {
        set,
        add,
        subtract,
        multiply,
        divide
    }

    public string cvarName;
    public OperationTypes operation;
    public float value;

    public override void Execute(MinEventParams _params)
    {
        foreach (EntityAlive target in targets)
        {
            if (target.Buffs == null)
            {
                continue;
            }
            float current = target.Buffs.GetCustomVar(cvarName);
            switch (operation)
            {
                case OperationTypes.set:
                    current = value;
                    break;
                case OperationTypes.add:
                    current += value;
                    break;
                case OperationTypes.subtract:
                    current -= value;
                    break;
                case OperationTypes.multiply:
                    current *= value;
                    break;
                case OperationTypes.divide:
                    current = value == 0f ? 0f : current / value;
                    break;
            }
            target.Buffs.SetCustomVar(cvarName, current);
        }
    }

    public override bool ParseXmlAttribute(XAttribute _attribute)
    {
        switch (_attribute.Name.LocalName)
        {
            case "cvar":
                cvarName = _attribute.Value;
                return true;
            case "operation":
                return Enum.TryParse(_attribute.Value, true, out operation);
            case "value":
                return float.TryParse(_attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        return base.ParseXmlAttribute(_attribute);
    }
}
