// Stand-in for 7 Days to Die: the helpers that turret and drone weapons fire with (spawning their shot effects everywhere) and the number parsing their properties use.
using System.Globalization;

public static partial class FireControllerUtils
{
    // Shows the effect here, unless this is a dedicated server, and sends it to the clients when this is the server.
    public static void SpawnParticleEffect(ParticleEffect _pe)
    {
        if (!GameManager.IsDedicatedServer)
        {
            GameManager.Instance.SpawnParticleEffectClient(_pe, -1);
        }
        ConnectionManager cm = ConnectionManager.Instance;
        if (cm != null && cm.IsServer)
        {
            cm.SendPackage(NetPackageManager.GetPackage<NetPackageParticleEffect>().Setup(_pe, -1));
        }
    }
}

public static partial class StringParsers
{
    // Game data writes numbers with a dot, whatever the machine's culture.
    public static float ParseFloat(string _input)
    {
        return float.Parse(_input, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
