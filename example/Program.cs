// The start: loads the built mods from Mods/ as the game does, then runs console lines, ticking the game between them.
using System;
using System.IO;

GameManager game = GameManager.Instance;
game.World.AddLocalPlayer(new EntityPlayerLocal());
ModManager.LoadMods(Path.Combine(AppContext.BaseDirectory, "Mods"));
Console.WriteLine("Type a console command (help lists them, quit ends).");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    SdtdConsole.Instance.ExecuteSync(line, null);
    for (int i = 0; i < 20; i++)
    {
        game.Update();
    }
}
game.Shutdown();
