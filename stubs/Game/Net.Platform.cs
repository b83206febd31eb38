// Stand-in for 7 Days to Die: the platform layer (the local user's identifier and the input style of the native platform).
namespace Platform
{
    public static partial class PlatformManager
    {
        // Who the local user is; in the stand-in, one local user.
        public static PlatformUserIdentifierAbs InternalLocalUserIdentifier = new UserIdentifierLocal("LocalPlayer");

        public static readonly IPlatform NativePlatform = new LocalPlatform();
    }

    public partial interface IPlatform
    {
        PlayerInputManager Input { get; }
    }

    // The platform the stand-in runs on: this machine, keyboard and mouse.
    public partial class LocalPlatform : IPlatform
    {
        public PlayerInputManager Input { get; } = new PlayerInputManager();
    }

    public partial class PlayerInputManager
    {
        public enum InputStyle
        {
            Undefined,
            Keyboard,
            PS4,
            XB1
        }

        public InputStyle CurrentInputStyle = InputStyle.Keyboard;
    }

    // A user known only on this machine, by name.
    public partial class UserIdentifierLocal : PlatformUserIdentifierAbs
    {
        public readonly string PlayerName;

        public UserIdentifierLocal(string _playerName)
        {
            PlayerName = _playerName;
        }

        public override string CombinedString => "Local_" + PlayerName;
    }
}

namespace GUI_2
{
    // The UI helpers' namespace; DTIO names it in a using directive.
    public static partial class UIUtils
    {
    }
}
