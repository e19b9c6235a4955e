/*
 * Holds the file name of the custom-title plug-in's local rules.
 */
namespace Plugins.CustomTitle
{
    public static class Constants
    {
        public const string LocalRulesFileName = "CustomTitleRules.txt";
    }
}
