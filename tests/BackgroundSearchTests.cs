/*
 * Directory searches for other callers (BackgroundSearch) against the seeded Samba domain that
 * ./run.sh test starts: the global catalog for groups and OUs, the LDAP path for accounts.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ixvevo.sam.directory;
using Xunit;

/// <summary>
/// Each test sets up a fresh BackgroundSearch with a domain or LDAP path, a mode and a filter, runs
/// StartSearch, and checks the rows written into the DataView it was given. It also checks the
/// finished flags that the search's ResultFound events report.
/// </summary>
public class BackgroundSearchTests
{
    private readonly List<bool> m_Events = new List<bool>();

    private DataView Search(string domain, string mode, string filter)
    {
        // The table gives the search a Selected column and the string columns it fills from the
        // attributes named in PropertiesToLoad.
        DataTable table = new DataTable();
        table.Columns.Add("Selected", typeof(bool));
        foreach (string column in new[] { "DisplayName", "UPNName", "Email", "Phone", "City", "Country", "FirstName", "LastName", "DomainUserName" })
            table.Columns.Add(column, typeof(string));
        BackgroundSearch search = new BackgroundSearch();
        search.ADDomainName = domain;
        search.SearchOU = mode;
        search.FilterString = filter;
        search.PropertiesToLoad = "uid,userPrincipalName,ou,cn,displayname,mail,telephoneNumber,l,co,givenname,sn,samaccountname,useraccountcontrol,adsPath".Split(',');
        search.dv = new DataView(table);
        // Each ResultFound event adds its finished flag to the list, so an expected { true } means
        // exactly one event, and that one marks the end of the search.
        search.ResultFound += (view, finished) => m_Events.Add(finished);
        search.StartSearch();
        return search.dv;
    }

    [Fact]
    public void GlobalCatalogFindsGroupsButTheAdministrativeOnes()
    {
        DataView rows = Search("GC", "1", "(&(objectCategory=group)(cn=Marketing))");
        Assert.Equal(new[] { "CN=Marketing,OU=Europe,DC=corp,DC=test", "CN=Marketing,OU=Finance,DC=corp,DC=test" },
            rows.Cast<DataRowView>().Select(row => (string)row["UPNName"]).OrderBy(name => name));
        Assert.All(rows.Cast<DataRowView>(), row => Assert.Equal("Marketing", row["DisplayName"]));
        Assert.Equal(new[] { true }, m_Events);

        // The filter names three groups, yet only Sales is expected back, because the
        // administrative groups are left out of the results.
        rows = Search("GC", "1", "(&(objectCategory=group)(|(cn=Sales)(cn=Domain Admins)(cn=Administrators)))");
        Assert.Equal(new[] { "Sales" }, rows.Cast<DataRowView>().Select(row => (string)row["DisplayName"]));
    }

    [Fact]
    public void GlobalCatalogFindsUnits()
    {
        DataView rows = Search("GC", "2", "(&(objectclass=organizationalUnit)(ou=Finance))");
        Assert.Single(rows.Cast<DataRowView>());
        Assert.Equal("Finance", rows[0]["DisplayName"]);
        Assert.Equal("OU=Finance,DC=corp,DC=test", rows[0]["UPNName"]);
        Assert.Equal(new[] { true }, m_Events);
    }

    [Fact]
    public void LdapPathListsEnabledAccounts()
    {
        // A host:port/base DN path in place of GC searches over plain LDAP. Only the two enabled
        // accounts are expected, each with its UPN, a CORP\ name and contact fields.
        DataView rows = Search("localhost:389/DC=corp,DC=test", "0", "(objectclass=user)");
        rows.Sort = "UPNName";
        Assert.Equal(new[] { "jdoe@corp.test", "rene.lefevre@corp.test" }, rows.Cast<DataRowView>().Select(row => (string)row["UPNName"]));
        Assert.Equal("Doe, John", rows[0]["DisplayName"]);
        Assert.Equal(@"CORP\jdoe", rows[0]["DomainUserName"]);
        Assert.Equal(new object[] { "jdoe@corp.test", "+1 555 0100", "Springfield", "United States", "John", "Doe" },
            new[] { "Email", "Phone", "City", "Country", "FirstName", "LastName" }.Select(column => rows[0][column]));
        Assert.Equal("René Lefèvre", rows[1]["DisplayName"]);
        Assert.Equal(@"CORP\rlefevre", rows[1]["DomainUserName"]);
        Assert.Equal(new[] { true }, m_Events);
    }
}
