/*
 * Turns a panel snapshot into the text and bar fractions the panel displays. The constructor is
 * private, so FromSnapshot is the only way to fill one with data. Counts are formatted with the
 * invariant culture, so digits and separators do not vary with the player's locale.
 */
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    public struct DTIOOperationPanelViewModel
    {
        public readonly int Revision;
        public readonly string Title;
        public readonly string Subtitle;
        public readonly string PowerText;
        public readonly string MagazineText;
        public readonly string StoredAmmoText;
        public readonly string ReloadText;
        public readonly string AuthorityText;
        public readonly float MagazineFill;
        public readonly float ReloadFill;
        public readonly bool Reloading;

        private DTIOOperationPanelViewModel(
            int revision,
            string title,
            string subtitle,
            string powerText,
            string magazineText,
            string storedAmmoText,
            string reloadText,
            string authorityText,
            float magazineFill,
            float reloadFill,
            bool reloading)
        {
            Revision = revision;
            Title = title;
            Subtitle = subtitle;
            PowerText = powerText;
            MagazineText = magazineText;
            StoredAmmoText = storedAmmoText;
            ReloadText = reloadText;
            AuthorityText = authorityText;
            MagazineFill = magazineFill;
            ReloadFill = reloadFill;
            Reloading = reloading;
        }

        public static DTIOOperationPanelViewModel FromSnapshot(DTIOOperationPanelSnapshot snapshot)
        {
            // For example, 12 rounds in a 30-round magazine displays as "12 / 30".
            string magazine = snapshot.MagazineAmmo.ToString(CultureInfo.InvariantCulture) + " / " +
                snapshot.MagazineCapacity.ToString(CultureInfo.InvariantCulture);
            string stored = snapshot.StoredAmmo.ToString(CultureInfo.InvariantCulture);
            // The reload percentage is progress times 100, rounded to whole digits. For example,
            // 0.456 shows as the localized reloading text followed by "46%".
            string reload = snapshot.Reloading
                ? Localization.Get("dtioOperationPanelReloading", false, null) + " " + (snapshot.ReloadProgress * 100f).ToString("0", CultureInfo.InvariantCulture) + "%"
                : Localization.Get("dtioOperationPanelReady", false, null);
            // A zero capacity gives an empty bar instead of dividing by zero. For example, 12 of
            // 30 fills 0.4. The fraction is not clamped, so ammo above capacity yields more than
            // 1.
            float magazineFill = snapshot.MagazineCapacity > 0 ? (float)snapshot.MagazineAmmo / snapshot.MagazineCapacity : 0f;
            return new DTIOOperationPanelViewModel(
                snapshot.Revision,
                snapshot.DisplayName,
                Localization.Get("dtioOperationPanelTurretOverview", false, null),
                snapshot.IsOn ? Localization.Get("dtioOperationPanelOnline", false, null) : Localization.Get("dtioOperationPanelOffline", false, null),
                magazine,
                stored,
                reload,
                snapshot.NetworkAuthoritative ? Localization.Get("dtioOperationPanelServerSynced", false, null) : Localization.Get("dtioOperationPanelLocalFallback", false, null),
                magazineFill,
                snapshot.ReloadProgress,
                snapshot.Reloading);
        }
    }
}
