/*
 * Types of the stored entries; the values are the TypeInt values that BackgroundSearch.SearchOU
 * reads: "0" accounts, "1" entries with a cn, "2" entries with an ou.
 */
namespace ixvevo.sam.directory
{
    public enum DirectoryContainerTypes
    {
        Containers = 0,
        Groups = 1,
        Units = 2
    }
}
