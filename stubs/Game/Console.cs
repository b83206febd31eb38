// Stand-in for 7 Days to Die: the game console, which runs a typed line against every ConsoleCmdAbstract class it knows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public partial struct CommandSenderInfo
{
    public bool IsLocalGame;
    public ClientInfo RemoteClientInfo;
}

public partial class ClientInfo
{
    public int entityId = -1;
    public string playerName;
}

public abstract partial class ConsoleCmdAbstract
{
    public abstract string[] getCommands();

    public abstract string getDescription();

    public virtual string getHelp()
    {
        return getDescription();
    }

    public virtual void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
    }

    protected static void Output(string _line)
    {
        SdtdConsole.Instance.Output(_line);
    }
}

public partial class SdtdConsole
{
    public static readonly SdtdConsole Instance = new SdtdConsole();

    private readonly List<ConsoleCmdAbstract> commands = new List<ConsoleCmdAbstract>();
    private readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
    private List<string> currentOutput;

    private SdtdConsole()
    {
        RegisterCommands(typeof(SdtdConsole).Assembly);
    }

    public IList<ConsoleCmdAbstract> GetCommands()
    {
        return commands;
    }

    public void RegisterCommands(Assembly _assembly)
    {
        if (!scanned.Add(_assembly))
        {
            return;
        }
        foreach (Type type in _assembly.GetTypes())
        {
            if (typeof(ConsoleCmdAbstract).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
            {
                commands.Add((ConsoleCmdAbstract)Activator.CreateInstance(type));
            }
        }
    }

    public void Output(string _line)
    {
        if (currentOutput != null)
        {
            currentOutput.Add(_line);
        }
        Log.Out(_line);
    }

    // Runs one typed line and returns what the command printed.
    public List<string> ExecuteSync(string _line, ClientInfo _cInfo)
    {
        var output = new List<string>();
        List<string> previous = currentOutput;
        currentOutput = output;
        try
        {
            List<string> words = (_line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0)
            {
                return output;
            }
            ConsoleCmdAbstract cmd = commands.FirstOrDefault(c => c.getCommands().Any(n => string.Equals(n, words[0], StringComparison.OrdinalIgnoreCase)));
            if (cmd == null)
            {
                Output("*** ERROR: unknown command '" + words[0] + "'");
                return output;
            }
            try
            {
                cmd.Execute(words.Skip(1).ToList(), new CommandSenderInfo { IsLocalGame = _cInfo == null, RemoteClientInfo = _cInfo });
            }
            catch (Exception e)
            {
                Output("*** ERROR: " + e.Message);
                Log.Exception(e);
            }
            return output;
        }
        finally
        {
            currentOutput = previous;
        }
    }
}

public partial class ConsoleCmdHelp : ConsoleCmdAbstract
{
    public override string[] getCommands()
    {
        return new[] { "help" };
    }

    public override string getDescription()
    {
        return "Lists the console commands.";
    }

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        foreach (ConsoleCmdAbstract cmd in SdtdConsole.Instance.GetCommands().OrderBy(c => c.getCommands()[0]))
        {
            Output(string.Join(", ", cmd.getCommands()) + " => " + cmd.getDescription());
        }
    }
}
