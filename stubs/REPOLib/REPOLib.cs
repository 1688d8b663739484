/*
 * Stand-in for the content library (REPOLib). The modules import its namespace REPOLib.Modules;
 * the registries that they call are added here as the modules come into the build.
 */
namespace REPOLib.Modules
{
    public static class Items
    {
        // The prefab is spawnable as "Items/<prefab name>" and its item is sold in the shop.
        public static void RegisterItem(ItemAttributes itemAttributes) =>
            StandIn.Game.AddItem("Items/" + itemAttributes.gameObject.name, itemAttributes.gameObject);
    }
}
