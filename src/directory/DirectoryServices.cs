/*
 * Hands back the directory object for a directory type.
 */
namespace ixvevo.sam.directory
{
    public enum IDirectoryType
    {
        eActiveDirectory
    }

    public class DirectoryServices
    {
        public static object GetDirectoryObject(IDirectoryType directoryType)
        {
            if (directoryType == IDirectoryType.eActiveDirectory)
            {
                return new MsGlobalCatalog();
            }
            return null;
        }
    }
}
