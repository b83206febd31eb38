// Stand-in for 7 Days to Die: a level row of the skills window wires its buy button when it is initialised.
public partial class XUiC_SkillPerkLevel
{
    public override void Init()
    {
        base.Init();
        XUiController btnBuy = GetChildById("btnBuy");
        if (btnBuy != null)
        {
            btnBuy.OnPress += btnBuy_OnPress;
        }
    }
}
