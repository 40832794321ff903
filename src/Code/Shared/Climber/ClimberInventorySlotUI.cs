namespace Code.Shared.Climber
{
    /// <summary>
    /// Inventory slot of the climber game; all behaviour comes from the base slot.
    /// </summary>
    public class ClimberInventorySlotUI : BaseInventorySlotUI
    {
    }
}
