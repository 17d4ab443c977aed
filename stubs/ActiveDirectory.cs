/*
 * Stand-in for Forest, GlobalCatalog and Domain of System.DirectoryServices.ActiveDirectory, which
 * Mono leaves unimplemented. It is compiled into the program only off Windows, where these source
 * types win over the library's (warning CS0436); on Windows the real classes serve. Only the
 * members that the program calls are here. Two environment variables point it at the directory:
 * ADIMPORT_DOMAIN, the computer's domain ("corp.test"), and ADIMPORT_GLOBAL_CATALOG, the global
 * catalog's host:port ("localhost:3268"). Entries and searchers are Mono's real DirectoryEntry
 * and DirectorySearcher on LDAP://host:port, the whole forest, as the global catalog serves it.
 */
using System;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private readonly string m_Name;

        private Domain(string name)
        {
            this.m_Name = name;
        }

        public static Domain GetComputerDomain()
        {
            return new Domain(Environment.GetEnvironmentVariable("ADIMPORT_DOMAIN"));
        }

        public override string ToString()
        {
            return this.m_Name;
        }
    }

    public class Forest
    {
        public static Forest GetCurrentForest()
        {
            return new Forest();
        }

        public GlobalCatalog FindGlobalCatalog()
        {
            return new GlobalCatalog(Environment.GetEnvironmentVariable("ADIMPORT_GLOBAL_CATALOG"));
        }
    }

    public class GlobalCatalog
    {
        private readonly string m_Path;

        internal GlobalCatalog(string server)
        {
            this.m_Path = "LDAP://" + server;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(this.m_Path);
        }

        public DirectorySearcher GetDirectorySearcher()
        {
            return new DirectorySearcher(this.GetDirectoryEntry());
        }
    }
}
