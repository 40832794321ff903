/*
 * Names the UI layers; int-backed values 0 to 3 in declaration order.
 */
namespace Code.Shared
{
    public enum UILayerName
    {
        KothHud,
        KothEscapeMenu,
        KothInventory,
        ClimberHud
    }
}
