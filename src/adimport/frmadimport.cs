/*
 * Reads the stored user, group and OU entries from a SQL Server database, searches the directory
 * for each one, and lets the admin rewrite the chosen entries with the directory names.
 * btnSearch_Click decrypts service credentials from the registry and impersonates that account. It
 * then runs a stored procedure through dsExecuteQuery and ExecuteQuery, and starts one
 * BackgroundSearch per row; each search's ResultFound event feeds ProcessResult, which appends to
 * m_dvFinalResult, the grid's data source. btnReImport_Click then walks the checked grid rows and
 * runs one parameterised batch per row through ExecuteNonQuery. Both data helpers report failure
 * only by showing lblError, which the click handlers test so they can stop early.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.ComponentModel;
using System.Windows.Forms;
using ixvevo.sam.directory;
using ixvevo.sam.shared;

namespace ixvevo.sam.adimport
{
	/// <summary>
	/// Form that matches the stored groups, OUs and users with Active Directory and updates them.
	/// </summary>
	public class frmADImport : System.Windows.Forms.Form
	{
		#region LogonType enum
		/// <summary>
		/// Selects which ADO.NET provider GetConnection and GetCommand build; dsExecuteQuery always
		/// sets SqlServer before a query runs.
		/// </summary>
		public enum DatabaseType
		{
			OleDb = 0, 
			SqlServer = 1
		}
		/// <summary>
		/// Of these logon constants, ImpersonateLogin passes only LOGON32_LOGON_INTERACTIVE and
		/// LOGON32_PROVIDER_DEFAULT.
		/// </summary>
		private const Int32 LOGON32_PROVIDER_DEFAULT = 0;
		private const Int32 LOGON32_PROVIDER_WINNT50 = 3;
		private const Int32 LOGON32_LOGON_INTERACTIVE = 2;
		private const Int32 LOGON32_LOGON_NETWORK = 3;
		private const Int32 LOGON32_LOGON_BATCH = 4;
		private const Int32 LOGON32_LOGON_SERVICE = 5;
		private const Int32 LOGON32_LOGON_UNLOCK = 7;
		private const Int32 LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
		private const Int32 LOGON32_LOGON_NEW_CREDENTIALS = 9;		
		#endregion
		private System.Windows.Forms.TextBox txtDatabaseName;
		private System.Windows.Forms.Label lblDBName;
		private System.Windows.Forms.Button btnSearch;
		private System.Windows.Forms.Button btnReImport;
		/// <summary>
		/// Collects the matches from every directory search in one table; btnSearch_Click recreates
		/// it on each search and binds it to the grid at the end.
		/// </summary>
		private System.Data.DataView m_dvFinalResult;
		/// <summary>
		/// Domain read at the start of each search; ProcessResult turns it into a dc= path to
		/// decide which matches are checked by default.
		/// </summary>
		private System.DirectoryServices.ActiveDirectory.Domain m_dn;
		private DatabaseType m_DatabaseType = DatabaseType.SqlServer;
		/// <summary>
		/// Set only by dsExecuteQuery, so an update issued with btnReImport_Click uses the server
		/// and database from the most recent search, whatever the text boxes show now.
		/// </summary>
		private string m_ConnectionString = "";
		/// <summary>
		/// Type of the entry being searched; btnSearch_Click sets it per row, and ProcessResult
		/// copies the value it holds when it runs into each result's TypeInt.
		/// </summary>
		private int m_ContainerType = (int)DirectoryContainerTypes.Groups;
 
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.DataGridView gridView;
		private System.Windows.Forms.TextBox txtDatabaseServer;
		private System.Windows.Forms.Label lblDatabaseServer;
		private System.Windows.Forms.Label lblError;
		/// <summary>
		/// These columns bind by DataPropertyName to the columns made in CreateFinalResultDataView;
		/// btnReImport_Click reads the hidden ones back by name, so the names must stay in step.
		/// </summary>
		private System.Windows.Forms.DataGridViewCheckBoxColumn Selected;
		private System.Windows.Forms.DataGridViewTextBoxColumn DisplayName;
		private System.Windows.Forms.DataGridViewTextBoxColumn UPNName;
		private System.Windows.Forms.DataGridViewTextBoxColumn DomainUserName;
		private System.Windows.Forms.DataGridViewTextBoxColumn Email;
		private System.Windows.Forms.DataGridViewTextBoxColumn TypeInt;
		public frmADImport()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmADImport));
			this.txtDatabaseName = new System.Windows.Forms.TextBox();
			this.lblDBName = new System.Windows.Forms.Label();
			this.btnSearch = new System.Windows.Forms.Button();
			this.btnReImport = new System.Windows.Forms.Button();
			this.gridView = new System.Windows.Forms.DataGridView();
			this.Selected = new System.Windows.Forms.DataGridViewCheckBoxColumn();
			this.DisplayName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.UPNName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.DomainUserName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.Email = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.TypeInt = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.txtDatabaseServer = new System.Windows.Forms.TextBox();
			this.lblDatabaseServer = new System.Windows.Forms.Label();
			this.lblError = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
			this.SuspendLayout();
			// 
			// txtDatabaseName
			// 
			this.txtDatabaseName.Location = new System.Drawing.Point(553, 6);
			this.txtDatabaseName.Name = "txtDatabaseName";
			this.txtDatabaseName.Size = new System.Drawing.Size(208, 20);
			this.txtDatabaseName.TabIndex = 3;
			// 
			// lblDBName
			// 
			this.lblDBName.ForeColor = System.Drawing.Color.Black;
			this.lblDBName.Location = new System.Drawing.Point(426, 6);
			this.lblDBName.Name = "lblDBName";
			this.lblDBName.Size = new System.Drawing.Size(121, 23);
			this.lblDBName.TabIndex = 2;
			this.lblDBName.Text = "SAM Database Name:";
			// 
			// btnSearch
			// 
			this.btnSearch.ForeColor = System.Drawing.Color.Black;
			this.btnSearch.Location = new System.Drawing.Point(820, 6);
			this.btnSearch.Name = "btnSearch";
			this.btnSearch.Size = new System.Drawing.Size(75, 23);
			this.btnSearch.TabIndex = 4;
			this.btnSearch.Text = localizations.ad_Search;
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			// 
			// btnReImport
			// 
			this.btnReImport.Location = new System.Drawing.Point(717, 554);
			this.btnReImport.Name = "btnReImport";
			this.btnReImport.Size = new System.Drawing.Size(178, 23);
			this.btnReImport.TabIndex = 5;
			this.btnReImport.Text = localizations.ad_UpdateSelected;
			this.btnReImport.Click += new System.EventHandler(this.btnReImport_Click);
			// 
			// gridView
			// 
			this.gridView.AllowUserToAddRows = false;
			this.gridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.gridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Selected,
            this.DisplayName,
            this.UPNName,
            this.DomainUserName,
            this.Email,
            this.TypeInt});
			this.gridView.Location = new System.Drawing.Point(12, 68);
			this.gridView.Name = "gridView";
			this.gridView.Size = new System.Drawing.Size(883, 471);
			this.gridView.TabIndex = 5;
			this.gridView.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridView_CellContentClick);
			// 
			// Selected
			// 
			this.Selected.DataPropertyName = "Selected";
			this.Selected.HeaderText = localizations.ad_Selected;
			this.Selected.Name = "Selected";
			this.Selected.Width = 75;
			// 
			// DisplayName
			// 
			this.DisplayName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.DisplayName.DataPropertyName = "DisplayName";
			this.DisplayName.HeaderText = localizations.ad_ExistingName;
			this.DisplayName.Name = "DisplayName";
			this.DisplayName.ReadOnly = true;
			// 
			// UPNName
			// 
			this.UPNName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.UPNName.DataPropertyName = "UPNName";
			this.UPNName.HeaderText = localizations.ad_LongName;
			this.UPNName.Name = "UPNName";
			this.UPNName.ReadOnly = true;
			// 
			// DomainUserName
			// 
			this.DomainUserName.DataPropertyName = "DomainUserName";
			this.DomainUserName.HeaderText = "Domain User Name";
			this.DomainUserName.Name = "DomainUserName";
			this.DomainUserName.ReadOnly = true;
			this.DomainUserName.Visible = false;
			// 
			// Email
			// 
			this.Email.DataPropertyName = "Email";
			this.Email.HeaderText = "Email";
			this.Email.Name = "Email";
			this.Email.ReadOnly = true;
			this.Email.Visible = false;
			// 
			// TypeInt
			// 
			this.TypeInt.DataPropertyName = "TypeInt";
			this.TypeInt.HeaderText = "Type";
			this.TypeInt.Name = "TypeInt";
			this.TypeInt.ReadOnly = true;
			this.TypeInt.Visible = false;
			// 
			// txtDatabaseServer
			// 
			this.txtDatabaseServer.Location = new System.Drawing.Point(140, 6);
			this.txtDatabaseServer.Name = "txtDatabaseServer";
			this.txtDatabaseServer.Size = new System.Drawing.Size(218, 20);
			this.txtDatabaseServer.TabIndex = 1;
			// 
			// lblDatabaseServer
			// 
			this.lblDatabaseServer.AutoSize = true;
			this.lblDatabaseServer.ForeColor = System.Drawing.Color.Black;
			this.lblDatabaseServer.Location = new System.Drawing.Point(9, 6);
			this.lblDatabaseServer.Name = "lblDatabaseServer";
			this.lblDatabaseServer.Size = new System.Drawing.Size(116, 13);
			this.lblDatabaseServer.TabIndex = 0;
			this.lblDatabaseServer.Text = "SAM Database Server:";
			// 
			// lblError
			// 
			this.lblError.ForeColor = System.Drawing.Color.Red;
			this.lblError.Location = new System.Drawing.Point(9, 29);
			this.lblError.Name = "lblError";
			this.lblError.Size = new System.Drawing.Size(886, 36);
			this.lblError.TabIndex = 24;
			this.lblError.Text = "Error";
			this.lblError.Visible = false;
			// 
			// frmADImport
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.AutoScroll = true;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(910, 590);
			this.Controls.Add(this.lblError);
			this.Controls.Add(this.lblDatabaseServer);
			this.Controls.Add(this.txtDatabaseServer);
			this.Controls.Add(this.gridView);
			this.Controls.Add(this.btnReImport);
			this.Controls.Add(this.btnSearch);
			this.Controls.Add(this.lblDBName);
			this.Controls.Add(this.txtDatabaseName);
			this.ForeColor = System.Drawing.Color.Black;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmADImport";
			this.Text = "HP SAM 1.x security groups and OUs upgrade";
			((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	    
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Runs the form on the STA thread that Windows Forms needs for its message loop.
			Application.Run(new frmADImport());
		}

		/// <summary>
		/// The caller owns the returned connection; ExecuteQuery and ExecuteNonQuery close and
		/// dispose it in their finally blocks.
		/// </summary>
		private IDbConnection GetConnection()
		{
			IDbConnection result = null;
			switch (m_DatabaseType)
			{
				case DatabaseType.SqlServer:
					result = new SqlConnection(this.ConnectionString);
					break;
				case DatabaseType.OleDb:
					result = new OleDbConnection(this.ConnectionString);
					break;
				default:
					result = new SqlConnection(this.ConnectionString);
					break;
			}
			return result;	
		}
		
		/// <summary>
		/// Uses integrated security, so the connection runs as whatever Windows identity is
		/// current, which is the impersonated service account during both click handlers. Example:
		/// server "db1" and name "sam" give "Data Source=db1;Trusted_Connection=Yes;Initial
		/// Catalog=sam;Enlist=false;" followed by the application name.
		/// </summary>
		static string GetConnectionString(string sServerName, string sDatabaseName)
		{
			string sConnectionString = "Data Source=";
			sConnectionString += sServerName + ";Trusted_Connection=Yes;Initial Catalog=";
			sConnectionString += sDatabaseName + ";Enlist=false;Application Name=SAM Active Directory Import";
			return sConnectionString;
		}

		private DatabaseType DbType
		{
			get { return m_DatabaseType; }
		}
		
		private string ConnectionString
		{
			get { return m_ConnectionString; } 
		}

		/// <summary>
		/// A non-null parameter array marks CmdText as a stored procedure name, and null marks it
		/// as plain SQL text. The given connection is cast to the provider's concrete type, so it
		/// must match DbType.
		/// </summary>
		private IDbCommand GetCommand(string CmdText, SqlParameter [] Parameters, IDbConnection Connection)
		{
			IDbCommand result = null;
			switch (DbType)
			{
				case DatabaseType.SqlServer:
					result = new SqlCommand(CmdText, (SqlConnection)Connection);
					break;
				case DatabaseType.OleDb:
					result = new OleDbCommand(CmdText, (OleDbConnection)Connection);
					break;
				default:
					result = new SqlCommand(CmdText, (SqlConnection)Connection);
					break;
			}
			if (Parameters != null)
			{
				for (int index = 0; index < Parameters.Length; index++)
				{
					result.Parameters.Add(Parameters[index]);
				}
				result.CommandType = CommandType.StoredProcedure;
			}
			else
			{
				result.CommandType = CommandType.Text;
			}
			// Wait up to 3 minutes for query to finish in case of deadlock
			result.CommandTimeout = 180;
			return result;

		}

		/* Error code for the deadlock error */
		internal const int Err_Deadlock = 1205;
		/// <summary>
		/// SQL Server's lock request timeout error; both this error and a deadlock make the query
		/// helpers retry.
		/// </summary>
		internal const int Err_Timeout = 1222;

		/* Number of retries if execute query fails. */
		internal const int QueryRetryCount = 10;
		
		/// <summary>
		/// Runs a stored procedure and returns its result sets. SqlDataAdapter.Fill opens and
		/// closes the connection by itself, so no explicit Open is needed here. On any error the
		/// message is shown in lblError and an empty or partial DataSet is returned; callers detect
		/// failure by checking lblError.Visible rather than by an exception.
		/// </summary>
		private DataSet ExecuteQuery(string procedureName, SqlParameter[] paramList)
		{
			IDbCommand dbCmd = null;
			DataSet DS = new DataSet();
			try
			{
				using (dbCmd = GetCommand(procedureName, paramList, GetConnection()))
				using (SqlDataAdapter SDA = new SqlDataAdapter((SqlCommand)dbCmd))
				{
					// If deadlocked, retry
					bool retry = true;
					int retryCount = QueryRetryCount;
					// retry is cleared before each attempt and set again only for a deadlock or
					// timeout while retries remain, so Fill is called at most eleven times. Once
					// the ten retries are spent, the error is thrown and shown in lblError.
					while (retry)
					{
						try
						{
							retry = false;
							// Create dataset by filling the sql data adapter if exceptions are not thrown.
							SDA.Fill(DS);
						}
						catch(System.Data.SqlClient.SqlException e)
						{
							if (e.Number == Err_Deadlock || e.Number == Err_Timeout)
							{
								if (retryCount > 0)
								{
									--retryCount;
									retry = true;
								}
								else
								{
									throw;
								}
							}
							else
							{
								throw;
							}
						}
					}
					// Detaches the caller's SqlParameter objects so the same array could be added
					// to another command.
					dbCmd.Parameters.Clear();
				}
				return DS;
			}
			catch (System.Data.SqlClient.SqlException e)
			{
				lblError.Visible = true;
				lblError.Text = e.Message;
				lblError.ForeColor = System.Drawing.Color.Red;
				return DS;
			}
			catch (Exception e)
			{
				lblError.Visible = true;
				lblError.Text = e.Message;
				lblError.ForeColor = System.Drawing.Color.Red;
				return DS;
			}
			finally
			{
				
				// Closes the connection made by GetConnection, because disposing the command alone
				// does not dispose its connection.
				if (dbCmd != null)
				{
					if (dbCmd.Connection != null)
					{
						dbCmd.Connection.Close();
						dbCmd.Connection.Dispose();
						dbCmd.Connection = null;
					}
					dbCmd.Dispose();
					dbCmd = null;
				}
			}
		}
		/// <summary>
		/// Runs a command that returns no rows and gives back the affected row count. The same
		/// retry rule as ExecuteQuery applies, but the connection must be opened explicitly first.
		/// Any error is shown in lblError and 0 is returned, so a return value of 0 alone does not
		/// tell success from failure.
		/// </summary>
		public int ExecuteNonQuery(string commandText, SqlParameter[] paramList)
		{
			IDbCommand dbCmd = null;
			try
			{
				int rowsAffected = 0;
				using (dbCmd = GetCommand(commandText, paramList, GetConnection()))
				{
					dbCmd.Connection.Open();
					// If deadlocked, retry
					bool retry = true;
					int retryCount = QueryRetryCount;
					while (retry)
					{
						try
						{
							retry = false;
							rowsAffected = dbCmd.ExecuteNonQuery();
						}
						catch(System.Data.SqlClient.SqlException e)
						{
							if (e.Number == Err_Deadlock || e.Number == Err_Timeout)
							{
								if (retryCount > 0)
								{
									--retryCount;
									retry = true;
								}
								else
								{
									throw;
								}
							}
							else
							{
								throw;
							}
						}
					}
					dbCmd.Parameters.Clear();
				}
				return rowsAffected;
			}
			catch (System.Data.SqlClient.SqlException e)
			{
				lblError.Visible = true;
				lblError.Text = e.Message;
				lblError.ForeColor = System.Drawing.Color.Red;
				return 0;
			}
			catch (Exception e)
			{
				lblError.Visible = true;
				lblError.Text = e.Message;
				lblError.ForeColor = System.Drawing.Color.Red;
				return 0;
			}
			finally
			{
				if (dbCmd != null)
				{
					if (dbCmd.Connection != null)
					{
						dbCmd.Connection.Close();
						dbCmd.Connection.Dispose();
						dbCmd.Connection = null;
					}
					dbCmd.Dispose();
					dbCmd = null;
				}
			}
		}

		/// <summary>
		/// Stores the connection string and provider type in the shared fields before querying.
		/// ExecuteNonQuery later reuses those same fields.
		/// </summary>
		private DataSet dsExecuteQuery(string storeProcedure, SqlParameter[] arParms, string sServerName, string sDatabasename)
		{
			DataSet dataSet = new DataSet();

			m_ConnectionString = GetConnectionString(sServerName, sDatabasename);
			m_DatabaseType = DatabaseType.SqlServer;
				
			dataSet = this.ExecuteQuery(storeProcedure, arParms);

			return dataSet;
		}

		/// <summary>
		/// Parameters for usp_dae_searchusers; the values are passed to the procedure exactly as
		/// written here.
		/// </summary>
		private SqlParameter[] DBUsersParams()
		{
			SqlParameter[] arParam = new SqlParameter[2];
			arParam[0] = new SqlParameter("@p_chrTypes", SqlDbType.VarChar);
			arParam[0].Value = "1,2";
			arParam[1] = new SqlParameter("@p_intLang", SqlDbType.Int);
			arParam[1].Value = 1033;
			return arParam;
		}
		
		/// <summary>
		/// Builds an empty table for one directory search. BackgroundSearch receives it as bs.dv,
		/// and ProcessResult later reads its DisplayName, UPNName, DomainUserName and Email
		/// columns.
		/// </summary>
		private DataView CreateActiveDirectoryDataView()
		{
			DataTable dt = new DataTable(); 
			dt.Columns.Add(new DataColumn("Selected", typeof(System.Boolean)));            
			dt.Columns.Add(new DataColumn("DisplayName", typeof(System.String)));          
			dt.Columns.Add(new DataColumn("UPNName", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("Email", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("Phone", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("City", typeof(System.String)));            
			dt.Columns.Add(new DataColumn("Country", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("FirstName", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("LastName", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("DomainUserName", typeof(System.String)));           
			DataView dv= new DataView(dt);
			return dv;
		}

		/// <summary>
		/// Output table shown in the grid; TypeInt is held as a string and btnReImport_Click
		/// converts it back with Convert.ToInt32.
		/// </summary>
		private DataView CreateFinalResultDataView()
		{
			DataTable dt = new DataTable(); 
			dt.Columns.Add(new DataColumn("Selected", typeof(System.Boolean)));            
			dt.Columns.Add(new DataColumn("DisplayName", typeof(System.String)));          
			dt.Columns.Add(new DataColumn("UPNName", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("DomainUserName", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("Email", typeof(System.String)));           
			dt.Columns.Add(new DataColumn("TypeInt", typeof(System.String)));            
			DataView dv= new DataView(dt);
			return dv;
		}

		/// <summary>
		/// Trims the value and puts a backslash before commas, backslashes and parentheses so that
		/// they cannot end or split the filter clause built around the value.
		/// </summary>
		private string EscapeCharacters(string escapeString)
		{
			// escape comma, backslash and parentheses for the search filter
			escapeString = escapeString.Trim().Replace(",", "\\,");

			escapeString = escapeString.Trim().Replace("\\","\\\\");
			escapeString = escapeString.Trim().Replace("(","\\(");
			escapeString = escapeString.Trim().Replace(")","\\)");
			return escapeString;
		}

		/// <summary>
		/// Builds an LDAP AND filter from the entry type and its stored name. Example: Groups with
		/// "Sales" gives "(&amp;(objectCategory=group)(cn=Sales))"; Units uses the ou attribute,
		/// and Containers matches user objects by userPrincipalName. sLDAPUserAttribute is always
		/// empty here, so the user branch always uses objectclass=user.
		/// </summary>
		private string CreateSearchFilter(int iType, string sSearchString)
		{

			string sFilterString = "";

			string sLDAPUserAttribute = "";

			//filter for the container type
			if(iType == (int)DirectoryContainerTypes.Units)	//organizational unit
			{
				sFilterString += "(objectclass=organizationalUnit)";
				sFilterString += "(ou=" + EscapeCharacters(sSearchString) + ")";
			}
			if(iType == (int)DirectoryContainerTypes.Groups)//Groups
			{
				sFilterString += "(objectCategory=group)";
				sFilterString += "(cn=" + EscapeCharacters(sSearchString) + ")";
			}
			if(iType == (int)DirectoryContainerTypes.Containers)//User
			{
				sFilterString += sLDAPUserAttribute == "uid" ? "(objectclass=person)" : "(objectclass=user)";
				sFilterString += "(userPrincipalName=" + EscapeCharacters(sSearchString)+ ")";
			}

			if(sFilterString.Length > 0)
			{
				sFilterString = "(&" + sFilterString + ")";
			}
			else
			{
				sFilterString = "(&(" + sLDAPUserAttribute +"=*))";
			}
			return sFilterString;
	
		}

		/// <summary>
		/// Handler for BackgroundSearch.ResultFound, and also called directly after a COMException.
		/// It appends one row to m_dvFinalResult for each match in dv.
		/// </summary>
		public void ProcessResult(System.Data.DataView dv,bool finishedSearch)
		{
			if(finishedSearch)
			{
				// Example: a domain "a.b" gives "dc=a,dc=b". This is compared with the part of
				// each UPNName that starts at its first "DC=", lower-cased, so
				// "CN=Sales,OU=G,DC=A,DC=B" counts as a match.
				string sDC = "dc=" + m_dn.ToString().Replace(".",",dc=").ToLower();
				string sDisplayName="";
				
				for(int index = 0; index<dv.Count; index++)
				{
					DataRowView newRow = m_dvFinalResult.AddNew();
					// If UPNName contains no "DC=", IndexOf returns -1 and Substring throws.
					string sDistNameReduced = (dv[index]["UPNName"].ToString()).Substring((dv[index]["UPNName"].ToString()).IndexOf("DC=")).ToLower();
					if(sDC ==sDistNameReduced )//case where the information in the user data store is from the right domain
					{
						newRow["Selected"] = true;
					}
					else if (sDisplayName != dv[index]["DisplayName"].ToString()) //Other domains, just need to take one entry
					{						
						newRow["Selected"] =true;
						
					}
					else //DistNames are different, and multiple entries found with same display name. Don't select this entry.
					{
						newRow["Selected"] =false;
					}   
					newRow["UPNName"]= dv[index]["UPNName"].ToString();
					newRow["DisplayName"]= dv[index]["DisplayName"].ToString();
					newRow["DomainUserName"]= dv[index]["DomainUserName"].ToString();
					newRow["Email"]= dv[index]["Email"].ToString();        
					newRow["TypeInt"] = m_ContainerType.ToString();

					newRow.EndEdit();
					sDisplayName = dv[index]["DisplayName"].ToString();
				}
			}
		}

		
		WindowsImpersonationContext ImpersonateLogin(string sUserName, string sPassword)
		{			
			int token;

			char[] splits = new char[]{'@','\\'};
			string dName;

			if(sUserName.IndexOf(splits[1]) == -1) // no domain
			{
				dName=null;			
			}
			else
			{
				dName = sUserName.Substring(0, sUserName.IndexOf(splits[1]) );	
				sUserName =
					sUserName.Substring(sUserName.IndexOf(splits[1])+1, sUserName.Length-1-sUserName.IndexOf(splits[1]) );	
			}

			bool LoggedOn = ixvevo.sam.shared.authentication.LogonUser(sUserName, dName, sPassword, 
				LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token);

			WindowsImpersonationContext impersonatedUser=null;
			if (LoggedOn)
			{
				// A domain login is good, so use this context.
				// Wraps the logon token in a WindowsIdentity and impersonates it. From here until
				// Undo, directory and SQL calls on this thread run as the logged-on account.
				IntPtr handle =new IntPtr(token);
				WindowsIdentity testLogon = new WindowsIdentity(handle);
				if(testLogon != null)
				{
					impersonatedUser = testLogon.Impersonate();					
						
				}
			}
			return impersonatedUser;
		}

		/// <summary>
		/// get the registry value from HKLM for ASPNET setreg deployed setting
		/// </summary>
		/// <param name="valName"></param>
		/// <returns></returns>
		static byte[] getRegistryCredential(string valName) 
		{
			// Retrieve the data from the registry.
			Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
			// Reads an encrypted value from a fixed key under HKLM. The value is null if it is
			// missing or is not binary data.
			Microsoft.Win32.RegistryKey configRegistryKey =
				localMachine.OpenSubKey("SOFTWARE\\MellaDor\\SAM\\identity\\ASPNET_SETREG");
			Object credential = configRegistryKey.GetValue(valName);
			configRegistryKey.Close();

			// null if the value is missing or not binary
			byte[] encryptedBytes = credential as byte[];
			return encryptedBytes;
		}

		/// <summary>
		/// Order matters here. The credentials are decrypted and the service account is
		/// impersonated first, so the directory domain lookup and the trusted SQL connection both
		/// run as that account. The result view is then reset before the database check, so a
		/// failed search leaves an empty grid source. Every return path undoes the impersonation.
		/// </summary>
		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			//Read ASPNET userName and Password for DS lookup
			DataProtector dp = new DataProtector();
			byte[] value = dp.Decrypt(getRegistryCredential("userName"), null);
			UTF8Encoding encoding = new UTF8Encoding();

			// The decrypted bytes are read as UTF-8, and any NUL characters are stripped from
			// them.
			string userName = encoding.GetString(value);
			userName = userName.Replace("\0",""); // Get rid of NULL chars from the end.
			value = dp.Decrypt(getRegistryCredential("password"), null);
			string password = encoding.GetString(value);
			password = password.Replace("\0",""); // Get rid of NULL chars from the end.

			WindowsImpersonationContext impersonatedUser = ImpersonateLogin(userName, password);
			
			MsGlobalCatalog cgc = (MsGlobalCatalog)ixvevo.sam.directory.DirectoryServices.GetDirectoryObject(ixvevo.sam.directory.IDirectoryType.eActiveDirectory);
			m_dn = cgc.GetDomainByComputerCredentials();
			lblError.Visible = false;
			lblError.Text = "";
			
			// Create output datasource
			m_dvFinalResult = CreateFinalResultDataView();
								
			//Proceed, only if database information is entered
			if(txtDatabaseServer.Text.Trim() == "" || txtDatabaseName.Text.Trim() == "")
			{
				lblError.Text = localizations.ad_EmptyInputs;
				lblError.Visible = true;
				lblError.ForeColor = System.Drawing.Color.Red;
				if(impersonatedUser  != null) {
					impersonatedUser.Undo();
				}
				return;
			}
			
			//execute stored procedure			
			SqlParameter[] pmsInput =  DBUsersParams();
			DataSet ds = dsExecuteQuery("usp_dae_searchusers", pmsInput,
				txtDatabaseServer.Text.Trim(), txtDatabaseName.Text.Trim());

			// dsExecuteQuery signals failure only through lblError, which was hidden just above,
			// so a visible label here means the query failed.
			if(lblError.Visible)
			{
				if(impersonatedUser  != null) 
				{
					impersonatedUser.Undo();
				}
				return;
			}

			DataView view = ds.Tables[0].DefaultView;
			// Delete admin groups as we should not sync them with ad.
			view.RowFilter = "UserID='Builtin\\Administrators'";
			if(view.Count == 1)
				view.Delete(0);
			view.RowFilter = "UserID='Domain Admins'";
			if(view.Count == 1)
				view.Delete(0);
			view.RowFilter = "UserID='Administrators'";
			if(view.Count == 1)
				view.Delete(0);
			// An empty filter shows all remaining rows again before the per-entry search loop.
			view.RowFilter = "";

			// One search for each group, container and OU.
			for(int i=0; i<view.Count; i++)
			{				
				m_ContainerType = Convert.ToInt32(view[i]["TypeInt"]);

				DataView dv = CreateActiveDirectoryDataView();
				string sFilterString = CreateSearchFilter(m_ContainerType, view[i]["UserID"].ToString());
				// Split into nineteen attribute names that each search loads into its results.
				string attributes = "uid,userPrincipalName,ou,cn,displayname,description,mail,telephoneNumber,postaladdress,l,st,co,givenname,sn,samaccountname,ntuserdomainid,useraccountcontrol,adsPath,memberOf";
				string[] attributesArray = attributes.Split(new char[]{','});
				try
				{
					BackgroundSearch bs = new BackgroundSearch();
					bs.ADDomainName = "GC";
					bs.SearchOU = view[i]["TypeInt"].ToString();
					bs.FilterString = sFilterString;
					bs.PropertiesToLoad = attributesArray;
					bs.dv = dv;
					// ProcessResult is subscribed to each new search. It reads m_ContainerType and
					// m_dn when it runs, not when the search starts.
					bs.ResultFound += new ResultFoundHandler(ProcessResult);
					bs.StartSearch();
				}
				catch( System.Runtime.InteropServices.COMException x )
				{
					lblError.Text = x.Message;
					lblError.Visible = true;
					lblError.ForeColor = System.Drawing.Color.Red;
					// After a directory COM error, any rows dv already holds are still added to
					// the results; the loop then goes on to the next entry.
					ProcessResult(dv, true);
				}
			}
			
			gridView.DataSource =m_dvFinalResult ;
			// An empty result set is reported in blue as a completed search rather than as an
			// error.
			if(m_dvFinalResult.Count == 0) 
			{				
				lblError.ForeColor = System.Drawing.Color.Blue;
				lblError.Text = localizations.ad_SearchComplete;
				lblError.Visible = true;
			}
			if(impersonatedUser != null) 
			{
				impersonatedUser.Undo();
			}
		}

		/// <summary>
		/// Runs one batch per checked grid row, using the connection string stored by the last
		/// search, so a search must have succeeded first in this session. It stops at the first row
		/// whose batch reports an error; rows already written stay written.
		/// </summary>
		private void btnReImport_Click(object sender, System.EventArgs e)
		{
			//Read ASPNET userName and Password for DS lookup
			DataProtector dp = new DataProtector();
			byte[] value = dp.Decrypt(getRegistryCredential("userName"), null);
			UTF8Encoding encoding = new UTF8Encoding();

			string userName = encoding.GetString(value);
			userName = userName.Replace("\0",""); // Get rid of NULL chars from the end.
			value = dp.Decrypt(getRegistryCredential("password"), null);
			string password = encoding.GetString(value);
			password = password.Replace("\0",""); // Get rid of NULL chars from the end.

			WindowsImpersonationContext impersonatedUser = ImpersonateLogin(userName, password);

			lblError.Visible = false;
			lblError.Text = "";

			//Proceed, only if database information is entered
			if(txtDatabaseServer.Text.Trim() == "" || txtDatabaseName.Text.Trim() == "")
			{
				lblError.Text = localizations.ad_EmptyInputs;
				lblError.Visible = true;
				lblError.ForeColor = System.Drawing.Color.Red;
				if(impersonatedUser  != null) {
					impersonatedUser.Undo();
				}
				return;
			}
			
			for(int rows =0; rows<gridView.Rows.Count; rows++)
			{
				// Grid rows come from ProcessResult, which always sets Selected, so the cast to
				// bool has a value to read.
				if((bool)gridView.Rows[rows].Cells[0].Value == true)
				{
					//Get the values from the grid to vars
					string sDisplayName = gridView.Rows[rows].Cells["DisplayName"].Value.ToString();
					string sUPNName = gridView.Rows[rows].Cells["UPNName"].Value.ToString();
					string sEmail = gridView.Rows[rows].Cells["Email"].Value.ToString();
					string sDomainUserName = gridView.Rows[rows].Cells["DomainUserName"].Value.ToString();
					int nTypeInt = Convert.ToInt32(gridView.Rows[rows].Cells["TypeInt"].Value) ;

					//write back to the users table
					string sSqlCommand = "if exists(select * from Users where UserID = @UPNName)";
					// If a row keyed by the directory name already exists, it is updated in place.
					// Otherwise a new row is inserted under the directory name, copying Roles and
					// PolicyID from the old row keyed by the display name. Role links are then
					// moved to the new id and the old row is deleted. If no old row exists, the
					// insert adds nothing.
					sSqlCommand = sSqlCommand + " begin update Users set DisplayName = @DisplayName,";
					sSqlCommand = sSqlCommand + " Email = @Email,";
					sSqlCommand = sSqlCommand + " DomainUserName = @DomainUserName, Type = @TypeInt";
					sSqlCommand = sSqlCommand + " where UserID = @UPNName"; 
					sSqlCommand += " if @@error <> 0";
					sSqlCommand += " begin";
					sSqlCommand += " raiserror('SQL error updating Users', 16, 1)";
					sSqlCommand += " rollback transaction";
					sSqlCommand += " end";
					sSqlCommand += " end";
					sSqlCommand += " else";
					sSqlCommand += " begin";
					sSqlCommand += " insert Users (UserID, FirstName, LastName, DisplayName, Email, DomainUserName, Type, City, Country, Roles, PolicyID)";
					sSqlCommand += "   select @UPNName, '', '', @DisplayName, @Email, @DomainUserName, @TypeInt";
					sSqlCommand += ", '', '', Roles, PolicyID";
					sSqlCommand += " from Users where UserID = @DisplayName";
					sSqlCommand += " if @@error <> 0";
					sSqlCommand += " begin";
					sSqlCommand += " raiserror('SQL error inserting Users', 16, 1)";
					sSqlCommand += " rollback transaction";
					sSqlCommand += " end";
					// Update UserToRoles table to point to sUPNName user id
					sSqlCommand += " update UserToRoles set UserID = @UPNName where UserID = @DisplayName";
					sSqlCommand += " if @@error <> 0";
					sSqlCommand += " begin";
					sSqlCommand += " raiserror('SQL error updating UserToRoles', 16, 1)";
					sSqlCommand += " rollback transaction";
					sSqlCommand += " end";
					sSqlCommand = sSqlCommand + " delete Users where UserID = @DisplayName"; 
					sSqlCommand += " if @@error <> 0";
					sSqlCommand += " begin";
					sSqlCommand += " raiserror('SQL error deleting Users', 16, 1)";
					sSqlCommand += " rollback transaction";
					sSqlCommand += " end";
					sSqlCommand += " end";

					
					// Runs the batch through sp_executesql: @stmt carries the SQL text and @params
					// declares the named parameters, so the grid values are bound as parameters
					// and never spliced into the text. Because the array is non-null, GetCommand
					// marks the command as a stored procedure.
					SqlParameter[] arParam = new SqlParameter[7];
					arParam[0] = new SqlParameter("@stmt", SqlDbType.NVarChar, -1);
					arParam[0].Value = sSqlCommand;
					arParam[1] = new SqlParameter("@params", SqlDbType.NVarChar, -1);
					arParam[1].Value = "@UPNName nvarchar(max), @DisplayName nvarchar(max), @Email nvarchar(max), @DomainUserName nvarchar(max), @TypeInt int";
					arParam[2] = new SqlParameter("@UPNName", SqlDbType.NVarChar, -1);
					arParam[2].Value = sUPNName;
					arParam[3] = new SqlParameter("@DisplayName", SqlDbType.NVarChar, -1);
					arParam[3].Value = sDisplayName;
					arParam[4] = new SqlParameter("@Email", SqlDbType.NVarChar, -1);
					arParam[4].Value = sEmail;
					arParam[5] = new SqlParameter("@DomainUserName", SqlDbType.NVarChar, -1);
					arParam[5].Value = sDomainUserName.Replace("\\", ":");
					arParam[6] = new SqlParameter("@TypeInt", SqlDbType.Int);
					arParam[6].Value = nTypeInt;

					ExecuteNonQuery("sp_executesql", arParam);
					
					// ExecuteNonQuery shows lblError on failure, so a visible label means this
					// row's batch failed.
					if(lblError.Visible)
					{						
						if(impersonatedUser  != null) 
						{
							impersonatedUser.Undo();
						}
						return;

					}
				}												
			}			
			
			if(impersonatedUser != null) 
			{
				impersonatedUser.Undo();
			}
			//give the success msg
			lblError.ForeColor = System.Drawing.Color.Blue;
			lblError.Text = localizations.ad_SuccessfulUpdated;
			lblError.Visible = true;
		}

		/// <summary>
		/// When a row is checked, other rows with the same display name but a different UPNName are
		/// unchecked, and the clicked row keeps its check. When a row is unchecked, the loop breaks
		/// at once, so no other row changes.
		/// </summary>
		private void gridView_CellContentClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{
			//if the clicked column is "Selected", then check for duplicates. If one entry is selected, all other entries should be unselected and vice versa
			if( e.ColumnIndex == 0  && e.RowIndex>=0 && gridView.Rows.Count >0)
			{				
				string sUPN = gridView.Rows[e.RowIndex].Cells["UPNName"].Value.ToString();
				string sDispName = gridView.Rows[e.RowIndex].Cells["DisplayName"].Value.ToString();

				// EditedFormattedValue gives the checkbox state the click has just produced; Value
				// would still hold the state from before the click.
				bool bSelected = (bool)gridView.Rows[e.RowIndex].Cells["Selected"].EditedFormattedValue;
				
				for(int j=0; j<gridView.Rows.Count; j++)
				{
					if(bSelected == false) //already unselected
						break;	

					if(gridView.Rows[j].Cells["DisplayName"].Value.ToString() == sDispName && gridView.Rows[j].Cells["UPNName"].Value.ToString() == sUPN) //Same row
					{
						gridView.Rows[j].Cells["Selected"].Value = bSelected;
					}
					else if(gridView.Rows[j].Cells["DisplayName"].Value.ToString() == sDispName && gridView.Rows[j].Cells["UPNName"].Value.ToString() != sUPN) //Same name
					{
						gridView.Rows[j].Cells["Selected"].Value = !bSelected;
					}
				}
			}
		}
	}
}
