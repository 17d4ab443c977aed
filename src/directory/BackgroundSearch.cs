/*
 * Runs one blocking directory search, either against the current forest's global catalog or an
 * LDAP path built from the domain name, and turns matching results into rows added through the
 * caller-supplied DataView. The SearchOU string picks the mode: entries with an ou, entries with a
 * cn other than two administrative groups, or account entries filtered by account-control and
 * expiry attributes. Callers set dv, FilterString, PropertiesToLoad, SearchOU and ADDomainName
 * first, then call StartSearch, which raises ResultFound with the same growing view, the last time
 * with finishedSearch true. StrippingOffAccents reduces account names to ASCII where a
 * decomposition allows it.
 */
using System;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Text;

namespace ixvevo.sam.directory
{
    public class BackgroundSearch
    {
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_LOGON_BATCH = 4;
        private const int LOGON32_LOGON_SERVICE = 5;
        private const int LOGON32_LOGON_UNLOCK = 7;
        private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

        private string m_ADDomainName;
        /// <summary>
        /// False while StartSearch runs and true for the last ResultFound call, staying true until
        /// the next StartSearch.
        /// </summary>
        private bool m_finishedSearch;
        private string m_FilterString;
        /// <summary>
        /// Set to 500 only on the LDAP path; the global catalog path keeps the value already here,
        /// 0 on a new instance, and 0 means no paging.
        /// </summary>
        private int m_PageSize;
        private string m_RootPath;
        /// <summary>
        /// Selects the mode in StartSearch: "0" account entries, "1" entries with a cn, "2" entries
        /// with an ou; any other value adds no rows but still raises the final event.
        /// </summary>
        private string m_SearchOU;
        private string[] m_PropertiesToLoad;
        private string m_UserID;
        private string m_Password;
        /// <summary>
        /// Rows are appended through AddNew, so the view must be set before StartSearch and its
        /// table must have the ten columns written below, from Selected to FirstName.
        /// </summary>
        private DataView m_dv;

        public string ADDomainName
        {
            get
            {
                return this.m_ADDomainName;
            }
            set
            {
                this.m_ADDomainName = value;
            }
        }


        public string Username
        {
            get
            {
                return this.m_UserID;
            }
            set
            {
                this.m_UserID = value;
            }
        }

        public string Password
        {
            get
            {
                return this.m_Password;
            }
            set
            {
                this.m_Password = value;
            }
        }

        public string[] PropertiesToLoad
        {
            get
            {
                return this.m_PropertiesToLoad;
            }
            set
            {
                this.m_PropertiesToLoad = value;
            }
        }

        public string FilterString
        {
            get
            {
                return this.m_FilterString;
            }
            set
            {
                this.m_FilterString = value;
            }
        }

        public string SearchOU
        {
            get
            {
                return this.m_SearchOU;
            }
            set
            {
                this.m_SearchOU = value;
            }
        }

        public bool finishedSearch
        {
            get
            {
                return this.m_finishedSearch;
            }
        }

        public DataView dv
        {
            get
            {
                return this.m_dv;
            }
            set
            {
                this.m_dv = value;
            }
        }

        public event ResultFoundHandler ResultFound;

        protected void onResultFound(DataView dv, bool finishedSearch)
        {
            // Handlers run synchronously on the thread that called StartSearch, so the search loop
            // waits for each of them.
            if (this.ResultFound != null)
            {
                this.ResultFound(dv, finishedSearch);
            }
        }

        /// <summary>
        /// Rebuilds a signed 64-bit value from the HighPart and LowPart properties of a
        /// large-integer object, read through late-bound reflection calls.
        /// </summary>
        private long LongFromLargeInteger(object largeInteger)
        {
            Type type = largeInteger.GetType();
            int highPart = (int)type.InvokeMember("HighPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            int lowPart = (int)type.InvokeMember("LowPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            // The low part goes through uint so its sign bit is not spread over the high half;
            // HighPart 1 and LowPart -1 give 0x1FFFFFFFF, not -1.
            return ((long)highPart << 32) | ((long)(uint)lowPart);
        }

        /// <summary>
        /// Works one UTF-16 unit at a time under compatibility decomposition: a unit that stays one
        /// character is kept in normalized form, a longer decomposition keeps only its ASCII parts,
        /// so "é" becomes "e". A null argument throws at InString.Length.
        /// </summary>
        public string StrippingOffAccents(string InString)
        {
            string normalizedString = "";
            {
                for (int i = 0; i < InString.Length; i++)
                {
                    string strTemp = InString.Substring(i, 1);
                    strTemp = strTemp.Normalize(NormalizationForm.FormKD);
                    if (strTemp.Length == 1)
                    {
                        normalizedString += strTemp;
                    }
                    else
                    {
                        char tmpChar;
                        int cnt = 0;
                        for (int x = 0; x < strTemp.Length; x++)
                        {
                            tmpChar = strTemp[x];
                            if (tmpChar < 128)
                            {
                                normalizedString += tmpChar;
                                cnt++;
                            }
                        }
                        // A unit whose decomposition has no ASCII part is kept unchanged, e.g. a
                        // precomposed Hangul syllable, which splits into non-ASCII jamo only.
                        if (cnt == 0)
                            normalizedString += InString.Substring(i, 1);
                    }
                }
            }
            return normalizedString;
        }

        public void StartSearch()
        {
            this.m_finishedSearch = false;
            // The root path is rebuilt on every call, so a repeated search does not append the
            // domain name twice.
            this.m_RootPath = "LDAP://";
            DirectoryEntry entry;
            DirectorySearcher search;
            // The exact value "GC" uses the nearest global catalog of the current forest, whose
            // own entry and searcher replace the LDAP ones.
            if (this.m_ADDomainName == "GC")
            { // Special Global Catalog
                Forest theForest = Forest.GetCurrentForest();
                GlobalCatalog gc = theForest.FindGlobalCatalog();
                entry = gc.GetDirectoryEntry();
                search = gc.GetDirectorySearcher();
            }
            else
            { // Normal Search
                this.m_PageSize = 500;
                this.m_RootPath = this.m_RootPath + this.m_ADDomainName;
                entry = new DirectoryEntry(this.m_RootPath);
                search = new DirectorySearcher(entry);
            }

            entry.AuthenticationType = AuthenticationTypes.ReadonlyServer;
            // RefreshCache forces a bind, so an unreachable path or refused credentials throw here
            // before any search runs.
            entry.RefreshCache(new string[] { 
            "msDS-User-Account-Control-Computed"
        });
            entry.Close();
            // A null or empty array throws here; an array of exactly one element is never added,
            // so the searcher then returns all attributes.
            if ((this.PropertiesToLoad.Length != 1) && (this.PropertiesToLoad[0] != ""))
            {
                search.PropertiesToLoad.AddRange(this.PropertiesToLoad);
            }
            // No size limit: the LDAP path pages through every result, 500 at a time.
            search.SizeLimit = 0;
            search.PageSize = this.m_PageSize;
            search.ServerTimeLimit = new TimeSpan(0, 0, 10);
            search.Filter = this.FilterString;
            // Without caching, the result collection can be enumerated only once.
            search.CacheResults = false;
            search.ReferralChasing = ReferralChasingOption.All;
            search.SearchScope = SearchScope.Subtree;
            SearchResultCollection results = search.FindAll();
            int count = 0;
            bool sendResult = false;
            string samAccountName = "";
            foreach (SearchResult result in results)
            {
                if (this.m_SearchOU == "2")
                {
                    if (result.Properties.Contains("ou"))
                    {
                        DataRowView dvr = dv.AddNew();
                        dvr["Selected"] = false;
                        dvr["UPNName"] = this.StrippingOffAccents((result.Properties.Contains("adspath")) ? result.Properties["adspath"][0].ToString().Substring(result.Properties["adspath"][0].ToString().ToUpper().IndexOf("OU=")) : "");
                        dvr["DomainUserName"] = this.StrippingOffAccents((result.Properties.Contains("adspath")) ? result.Properties["adspath"][0].ToString().Substring(result.Properties["adspath"][0].ToString().ToUpper().IndexOf("OU=")) : "");
                        dvr["DisplayName"] = (result.Properties.Contains("ou")) ? result.Properties["ou"][0] : "";
                        dvr["Email"] = (result.Properties.Contains("mail")) ? result.Properties["mail"][0] : "";
                        dvr["Phone"] = "";
                        dvr["City"] = "";
                        dvr["Country"] = "";
                        dvr["LastName"] = "";
                        dvr["FirstName"] = "";
                        dvr.EndEdit();
                    }
                }
                else if (this.m_SearchOU == "1")
                {
                    // Entries whose cn is exactly "Domain Admins" or "Administrators", compared
                    // case-sensitively, add no row.
                    if (result.Properties.Contains("cn") && (result.Properties["cn"][0].ToString() != "Domain Admins") && (result.Properties["cn"][0].ToString() != "Administrators"))
                    {
                        DataRowView dvr = dv.AddNew();
                        dvr["Selected"] = false;
                        // Same cut as the OU branch, but at the first "CN=".
                        dvr["UPNName"] = this.StrippingOffAccents((result.Properties.Contains("adspath")) ? result.Properties["adspath"][0].ToString().Substring(result.Properties["adspath"][0].ToString().ToUpper().IndexOf("CN=")) : "");
                        dvr["DomainUserName"] = this.StrippingOffAccents((result.Properties.Contains("adspath")) ? result.Properties["adspath"][0].ToString().Substring(result.Properties["adspath"][0].ToString().ToUpper().IndexOf("CN=")) : "");
                        dvr["DisplayName"] = (result.Properties.Contains("cn")) ? result.Properties["cn"][0] : "";
                        dvr["Email"] = (result.Properties.Contains("mail")) ? result.Properties["mail"][0] : "";
                        dvr["City"] = "";
                        dvr["Country"] = "";
                        dvr["Phone"] = "";
                        dvr["LastName"] = "";
                        dvr["FirstName"] = "";
                        dvr.EndEdit();
                    }
                }
                else if (this.m_SearchOU == "0")
                {
                    bool testOK = true;
                    // Account-control flags take precedence: accountExpires is read only when
                    // useraccountcontrol is absent from the result.
                    if (result.Properties.Contains("useraccountcontrol"))
                    {
                        // disabled User off crit.
                        int ADS_UF_ACCOUNTDISABLE = 0x00000002;
                        int ADS_UF_PASSWORD_EXPIRED = 0x00800000;
                        int userAccountControl = Convert.ToInt32(result.Properties["userAccountControl"][0]);
                        // Either flag bit set drops the entry, e.g. a value of 0x202 has bit 0x2
                        // set and is skipped.
                        if (Convert.ToBoolean(userAccountControl & ADS_UF_ACCOUNTDISABLE))
                        {
                            testOK = false;
                        }
                        else if (Convert.ToBoolean(userAccountControl & ADS_UF_PASSWORD_EXPIRED))
                        {
                            testOK = false;
                        }
                    }
                    else if (result.Properties.Contains("accountexpires"))
                    {
                        long expireTime = Convert.ToInt64(result.Properties["accountExpires"][0]);
                        DateTime expireDate = DateTime.FromFileTime(expireTime);
                        string shortExpireDate = expireDate.ToShortDateString();
                        // CompareTo yields 1 when the current time is later than the expiry time,
                        // and only then is the entry dropped.
                        int comparedToExpiry = DateTime.Now.CompareTo(DateTime.FromFileTime(expireTime));
                        // 12/31/1600 is equivalent to 1/1/1601
                        if (shortExpireDate != "12/31/1600")
                        {
                            if (comparedToExpiry == 1)
                            {
                                testOK = false;
                            }
                        }
                    }

                    if (testOK)
                    {
                        // Only entries carrying userPrincipalName or uid can become rows.
                        if ((result.Properties.Contains("userPrincipalName")) || (result.Properties.Contains("uid")))
                        {
                            samAccountName = "";
                            // An ntuserdomainid value is used as the whole name and takes
                            // precedence over sAMAccountName.
                            if (result.Properties.Contains("ntuserdomainid"))
                            {
                                samAccountName = this.StrippingOffAccents(result.Properties["ntuserdomainid"][0].ToString());
                            }
                            else if (result.Properties.Contains("SAMAccountName"))
                            {
                                // Without adsPath the name stays empty and the entry adds no row.
                                if (result.Properties.Contains("adsPath"))
                                {
                                    samAccountName = this.StrippingOffAccents(result.Properties["adsPath"][0].ToString().ToUpper());
                                    if (this.StrippingOffAccents(result.Properties["adsPath"][0].ToString().ToUpper()).IndexOf("DC=") >= 0)
                                    {
                                        samAccountName = samAccountName.Substring(samAccountName.IndexOf("DC="));
                                        samAccountName = samAccountName.Substring(0, samAccountName.IndexOf(","));
                                        samAccountName = samAccountName.Substring(samAccountName.IndexOf("=") + 1);
                                    }
                                }
                                if (samAccountName.Length > 0)
                                {
                                    samAccountName = samAccountName + ":" + this.StrippingOffAccents(result.Properties["SAMAccountName"][0].ToString());
                                }
                            }

                            if (samAccountName.Length > 0)
                            {
                                string fallbackDisplayName = "";
                                DataRowView dvr = dv.AddNew();
                                dvr["Selected"] = false;
                                // uid wins over userPrincipalName when both exist; an entry with
                                // neither was already excluded above.
                                if (result.Properties.Contains("uid"))
                                {
                                    dvr["UPNName"] = this.StrippingOffAccents(result.Properties["uid"][0].ToString());
                                }
                                else if (result.Properties.Contains("userPrincipalName"))
                                {
                                    dvr["UPNName"] = this.StrippingOffAccents(result.Properties["userPrincipalName"][0].ToString());
                                }

                                dvr["Email"] = (result.Properties.Contains("mail")) ? result.Properties["mail"][0] : "";
                                dvr["Phone"] = (result.Properties.Contains("telephoneNumber")) ? result.Properties["telephoneNumber"][0] : "";
                                dvr["City"] = (result.Properties.Contains("l")) ? result.Properties["l"][0] : "";
                                dvr["Country"] = (result.Properties.Contains("co")) ? result.Properties["co"][0] : "";
                                dvr["LastName"] = "";
                                if (result.Properties.Contains("sn"))
                                {
                                    dvr["LastName"] = result.Properties["sn"][0];
                                    fallbackDisplayName = result.Properties["sn"][0].ToString();
                                }
                                dvr["FirstName"] = "";
                                if (result.Properties.Contains("givenname"))
                                {
                                    dvr["FirstName"] = result.Properties["givenname"][0];
                                    // Builds the fallback display name "sn, givenname", e.g.
                                    // "Surname, Given", or whichever single part exists.
                                    if (fallbackDisplayName.Length != 0)
                                    {
                                        fallbackDisplayName = fallbackDisplayName + ", " + result.Properties["givenname"][0];
                                    }
                                    else
                                    {
                                        fallbackDisplayName = result.Properties["givenname"][0].ToString();
                                    }
                                }
                                // Every colon becomes a backslash, including any inside an
                                // ntuserdomainid value such as "CORP:user1".
                                dvr["DomainUserName"] = samAccountName.Replace(":", @"\");
                                // A displayname attribute, when present, overrides the built
                                // fallback.
                                dvr["DisplayName"] = (result.Properties.Contains("displayname")) ? result.Properties["displayname"][0] : fallbackDisplayName;
                                dvr.EndEdit();
                            }
                        }
                    }
                }

                // count is tested before it is incremented: with PageSize 500 the event fires on
                // the 501st result and after each further 500; with PageSize 0 it fires on the
                // 1001st result and after each further 1000.
                if ((count == 1000) && (search.PageSize == 0))
                {
                    sendResult = true;
                }
                else if ((count == search.PageSize) && (search.PageSize != 0))
                {
                    sendResult = true;
                }

                if (sendResult)
                {
                    // Intermediate events pass false and the same view, which holds every row
                    // added so far, not only the new ones.
                    this.onResultFound(dv, this.m_finishedSearch);
                    count = 0;
                    sendResult = false;
                }
                count++;
            }
            // The final event is always raised, even when no row was added.
            this.m_finishedSearch = true;
            this.onResultFound(dv, this.m_finishedSearch);
            results.Dispose();
            search.Dispose();
        }
    }
}
