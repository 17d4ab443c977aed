/*
 * Active Directory as the search form sees it: the domain of the computer it runs on.
 */
using System.DirectoryServices.ActiveDirectory;

namespace ixvevo.sam.directory
{
    public class MsGlobalCatalog
    {
        public Domain GetDomainByComputerCredentials()
        {
            return Domain.GetComputerDomain();
        }
    }
}
