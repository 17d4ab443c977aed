/*
 * The form's jobs as a user runs them: the form is made as Main makes it, shown, filled in and
 * clicked. Needs the stand-ins that ./run.sh test starts: the directory, SQL Server with the
 * database "sam" and the stored service credentials.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ixvevo.sam.adimport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FormTests : IDisposable
{
    private readonly frmADImport m_Form = new frmADImport();

    public FormTests()
    {
        m_Form.Show();
        // Handles the window messages queued by Show before any test reads the controls.
        Application.DoEvents();
    }

    public void Dispose()
    {
        m_Form.Close();
        m_Form.Dispose();
    }

    private Control Find(string name)
    {
        // The indexer searches only the form's direct children and gives null for a name it does
        // not find there.
        return m_Form.Controls[name];
    }

    private DataGridView Grid
    {
        get { return (DataGridView)Find("gridView"); }
    }

    private void Click(string button, string server = "localhost", string database = "sam")
    {
        // Both buttons read these boxes, so they are set before every click. PerformClick runs the
        // handler at once, and DoEvents then handles what it queued.
        Find("txtDatabaseServer").Text = server;
        Find("txtDatabaseName").Text = database;
        ((Button)Find(button)).PerformClick();
        Application.DoEvents();
    }

    // What a click on a row's check box raises in the grid.
    private void Check(DataGridViewRow row)
    {
        Grid.CurrentCell = row.Cells["Selected"];
        // OnCellContentClick is protected, so reflection calls it. Column 0 is taken to be
        // Selected, and EndEdit commits the toggled value so that the cell's Value shows it.
        typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Grid, new object[] { new DataGridViewCellEventArgs(0, row.Index) });
        Grid.EndEdit();
    }

    private string[] Rows()
    {
        // Each row becomes Selected|DisplayName|UPNName|TypeInt, sorted, so the assertions do not
        // depend on the grid's order.
        return Grid.Rows.Cast<DataGridViewRow>().Select(row => string.Join("|", row.Cells["Selected"].Value,
            row.Cells["DisplayName"].Value, row.Cells["UPNName"].Value, row.Cells["TypeInt"].Value)).OrderBy(row => row).ToArray();
    }

    private void AssertMessage(string text, Color color)
    {
        Assert.True(Find("lblError").Visible);
        Assert.Equal(text, Find("lblError").Text);
        Assert.Equal(color, Find("lblError").ForeColor);
    }

    [Fact]
    public void StartShowsTheWindow()
    {
        Assert.Equal("Search", Find("btnSearch").Text);
        Assert.Equal("Update selected", Find("btnReImport").Text);
        Assert.True(Find("txtDatabaseServer").Visible && Find("txtDatabaseName").Visible);
        Assert.False(Find("lblError").Visible);
        Assert.Equal(new[] { "Selected", "DisplayName", "UPNName" },
            Grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).Select(column => column.Name));
        Assert.Equal("Selected", Grid.Columns["Selected"].HeaderText);
        Assert.Equal(new Size(16, 16), m_Form.Icon.Size);
    }

    [Fact]
    public void EmptyInputsAreRefused()
    {
        Click("btnSearch", "localhost", " ");
        AssertMessage("Please fill in the server and the database name!", Color.Red);
        Click("btnReImport", "", "sam");
        AssertMessage("Please fill in the server and the database name!", Color.Red);
    }

    [Fact]
    public void SearchListsTheDirectoryMatches()
    {
        Click("btnSearch");
        Assert.False(Find("lblError").Visible);
        Assert.Equal(new[] {
            "True|Finance|OU=Finance,DC=corp,DC=test|2",
            "True|Marketing|CN=Marketing,OU=Europe,DC=corp,DC=test|1",
            "True|Marketing|CN=Marketing,OU=Finance,DC=corp,DC=test|1",
            "True|Sales|CN=Sales,CN=Users,DC=corp,DC=test|1" }, Rows());
    }

    [Fact]
    public void SearchFromAnotherDomainChecksOneMatchOfEachName()
    {
        Environment.SetEnvironmentVariable("ADIMPORT_DOMAIN", "emea.corp.test");
        try
        {
            Click("btnSearch");
        }
        finally
        {
            Environment.SetEnvironmentVariable("ADIMPORT_DOMAIN", "corp.test");
        }
        string[] rows = Rows();
        // From emea.corp.test, only one of the two Marketing rows starts checked, while Finance
        // and Sales stay checked.
        Assert.Equal(new[] { "False|Marketing", "True|Finance", "True|Marketing", "True|Sales" },
            rows.Select(row => string.Join("|", row.Split('|').Take(2))).OrderBy(row => row));
    }

    [Fact]
    public void SearchShowsTheSqlError()
    {
        Click("btnSearch", "localhost", "nosuch");
        // SqlClient tries such a login twice, 10 s apart; Mono's message repeats the error's text.
        Assert.StartsWith("Cannot open database \"nosuch\" requested by the login. The login failed.", Find("lblError").Text);
        Assert.Equal(Color.Red, Find("lblError").ForeColor);
        Assert.Equal(0, Grid.Rows.Count);

        // A lock held past every retry of the query.
        using (Lock("sam", "exclusive"))
            Click("btnSearch");
        Assert.StartsWith("Lock request time out period exceeded.", Find("lblError").Text);
        Assert.Equal(Color.Red, Find("lblError").ForeColor);
        Assert.Equal(0, Grid.Rows.Count);
    }

    [Fact]
    public void SearchWithoutMatchesSaysSo()
    {
        // Works on a copy, overwritten on each run, so that deleting rows leaves "sam" intact for
        // the other tests.
        File.Copy(DataFile("sam"), DataFile("samnomatch"), true);
        Query("samnomatch", "delete Users where UserID <> 'Legacy Group'");
        Click("btnSearch", "localhost", "samnomatch");
        AssertMessage("Search complete!", Color.Blue);
        Assert.Equal(0, Grid.Rows.Count);
    }

    [Fact]
    public void CheckingARowUnchecksItsNamesakes()
    {
        Click("btnSearch");
        DataGridViewRow[] marketing = Grid.Rows.Cast<DataGridViewRow>().Where(row => (string)row.Cells["DisplayName"].Value == "Marketing").ToArray();
        // Both Marketing rows start checked. The first click unchecks marketing[0], giving {
        // false, true }; the second checks it again and unchecks its namesake, giving { true,
        // false }.
        Check(marketing[0]);
        Assert.Equal(new object[] { false, true }, marketing.Select(row => row.Cells["Selected"].Value));
        Check(marketing[0]);
        Assert.Equal(new object[] { true, false }, marketing.Select(row => row.Cells["Selected"].Value));
    }

    [Fact]
    public void UpdateRewritesTheCheckedRows()
    {
        // A copy of its own, because the updates below change the Users and UserToRoles tables.
        File.Copy(DataFile("sam"), DataFile("samupdate"), true);
        Click("btnSearch", "localhost", "samupdate");
        Check(Grid.Rows.Cast<DataGridViewRow>().First(row => (string)row.Cells["UPNName"].Value == "CN=Marketing,OU=Europe,DC=corp,DC=test"));
        // Once to move the rows under their directory names, and once more to update them there.
        for (int i = 0; i < 2; i++)
        {
            Click("btnReImport", "localhost", "samupdate");
            AssertMessage("Successfully updated!", Color.Blue);
        }
        // Another writer holds the database past every retry of the update.
        using (Lock("samupdate", "immediate"))
            Click("btnReImport", "localhost", "samupdate");
        Assert.StartsWith("Lock request time out period exceeded.", Find("lblError").Text);
        Assert.Equal(Color.Red, Find("lblError").ForeColor);
        // Only the checked rows remain under directory names, with their types, roles and
        // policies. The failed update under the lock leaves them as the second successful update
        // wrote them.
        Assert.Equal(new[] {
            "CN=Marketing,OU=Finance,DC=corp,DC=test|Marketing|1|5|2",
            "CN=Sales,CN=Users,DC=corp,DC=test|Sales|1|3|1",
            "OU=Finance,DC=corp,DC=test|Finance|2|7|3" },
            Query("samupdate", "select UserID, DisplayName, Type, Roles, PolicyID from Users where Type > 0 and UserID like '%DC=%' order by UserID"));
        Assert.Equal(new[] { "Administrators", "Builtin\\Administrators", "Domain Admins", "Legacy Group" },
            Query("samupdate", "select UserID from Users where Type > 0 and UserID not like '%DC=%' order by UserID"));
        Assert.Equal(new[] { "CN=Marketing,OU=Finance,DC=corp,DC=test|2", "CN=Marketing,OU=Finance,DC=corp,DC=test|3", "CN=Sales,CN=Users,DC=corp,DC=test|1" },
            Query("samupdate", "select UserID, RoleID from UserToRoles order by UserID, RoleID"));
    }

    // The SQL stand-in's SQLite file of a database.
    private static string DataFile(string database)
    {
        return Path.Combine(Environment.GetEnvironmentVariable("ADIMPORT_SQL_DATA"), database + ".db");
    }

    // Another session's transaction on the SQL stand-in's SQLite file: "exclusive" keeps readers
    // out too, "immediate" only writers.
    private static IDisposable Lock(string database, string mode)
    {
        Mono.Data.Sqlite.SqliteConnection connection = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + DataFile(database));
        connection.Open();
        new Mono.Data.Sqlite.SqliteCommand("begin " + mode, connection).ExecuteNonQuery();
        return connection;
    }

    private static string[] Query(string database, string sql)
    {
        using (SqlConnection connection = new SqlConnection("Data Source=localhost;Trusted_Connection=Yes;Initial Catalog=" + database))
        {
            SqlCommand command = new SqlCommand("sp_executesql", connection);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@stmt", SqlDbType.NVarChar, -1) { Value = sql });
            DataTable table = new DataTable();
            new SqlDataAdapter(command).Fill(table);
            // Values are joined with "|" in column order, matching the strings in the assertions.
            return table.Rows.Cast<DataRow>().Select(row => string.Join("|", row.ItemArray)).ToArray();
        }
    }
}
