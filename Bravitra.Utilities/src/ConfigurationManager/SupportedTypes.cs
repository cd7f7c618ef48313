/*
 * Tags the value types that configuration entries and their saved records can carry.
 */
namespace Bravitra.Utilities.ConfigurationManager
{
    public enum SupportedTypes
    {
        NA = 0,
        Bool,
        String,
        Int,
        Float,
        Double,
        StringList
    }
}
