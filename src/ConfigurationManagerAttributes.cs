/*
 * Carries the group and display name attached to each setting's description.
 */
namespace CyvaNia.CraftingChestSorter;

internal sealed class ConfigurationManagerAttributes
{
    public string Category;
    public string DispName;
}
