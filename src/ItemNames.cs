using UnityEngine;

/// <summary>
/// The names of the items the world talks about, in one place. These have
/// to match the names the item assets carry.
/// </summary>
public static class ItemNames
{
    public const string BookOfWhispers = "Book of Whispers";

    public const string Vessel = "Vessel";
    public const string ReinforcedVessel = "Reinforced Vessel";
    public const string MightyVessel = "Mighty Vessel";
    public const string LegendaryVessel = "Legendary Vessel";
    public const string HealingVial = "Healing Vial";
    public const string GreaterHealingVial = "Greater Healing Vial";
    public const string QualityHealingVial = "Quality Healing Vial";
    // More than any possible roll.
    public const float CertainCatch = 100f;

    // The status cures, by the names their item assets carry.
    public const string AntiBurn = "Anti-Burn";
    public const string AntiVenom = "Anti-Venom";
    public const string ThunderMedicine = "Thunder Medicine";
    public const string AntiSleep = "Anti-Sleep";

    /// <summary>
    /// An exact, case-sensitive name match. Legendary gives CertainCatch, Mighty 2.2 and Reinforced
    /// 1.8; anything else, a plain Vessel included, gives 1.
    /// </summary>
    public static float VesselStrength(string itemName)
    {
        return itemName == LegendaryVessel ? CertainCatch :
               itemName == MightyVessel ? 2.2f :
               itemName == ReinforcedVessel ? 1.8f : CatchMechanic.BasicVesselStrength;
    }
}
