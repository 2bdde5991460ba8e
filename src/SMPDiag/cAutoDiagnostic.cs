/*
 * Base for diagnostic tests that run SQL checks against the database and report a result level,
 * result text and details. A subclass sets its queries, KB and category in its constructor. Its
 * runTest override calls openSQLConnection, runs its commands through the shared command, reader
 * and transaction fields, calls cleanUpSQLConnection and fills errorLevel and testResults before
 * returning itself. The first connection opened by any test also records in DatabaseSettings
 * whether this server is a hierarchy parent, plus its console URL and name.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    abstract class cAutoDiagnostic
    { 
        /// <summary>
        /// Returned by getTestResults until runTest overwrites testResults.
        /// </summary>
        private const string defaultResult = "No results displayed.";
        /// <summary>
        /// Yields a row only if some HierarchyNode has this server as its parent; openSQLConnection
        /// uses just whether a row exists.
        /// </summary>
        private const string isParentQuery = @"select distinct tn.Guid from HierarchyNode hn join vThisNS tn on tn.Guid = hn.ParentGuid";
        /// <summary>
        /// Reads the Web address and name of this server's own ForwardServer row; only the first
        /// row is used.
        /// </summary>
        private const string nsURLQuery = @"select fs.Web, fs.name from ForwardServer fs join vThisNS tn on tn.Guid = fs.Guid";
        /// <summary>
        /// Unique per instance within the process, taken from the static lastTestID, so the first
        /// test built gets 100 and the next 101.
        /// </summary>
        private long testID;
        protected eAutoErrorLevel errorLevel;
        protected eTestCategory category;
        protected string KB;
        private string AdditionalTestInfo;
        protected string testResults;
        protected string testDetails;
        protected string Hint;
        protected string baseSQlQuery;
        protected string baseDetailsSQlQuery;
        protected bool runOnlyOnNS;
        protected System.Data.SqlClient.SqlConnection connection; 
        protected System.Data.SqlClient.SqlTransaction transaction;
        protected System.Data.SqlClient.SqlCommand command; 
        protected System.Data.SqlClient.SqlDataReader reader;
        /// <summary>
        /// Built once in the constructor from the creation time; the same name is used both to
        /// begin and to roll back the transaction.
        /// </summary>
        private string transactionName; 
        private Guid consoleLinkItemGuid;
        private string consoleLinkNonGuid;
        private DateTime startTime;
        /// <summary>
        /// Set by openSQLConnection and never cleared, so every later cleanup of this instance
        /// measures from the most recent open.
        /// </summary>
        private bool startTimeSet;
        public TimeSpan testRunTime;
        protected DateTime requestResultsUntil;
        /// <summary>
        /// Shared by all tests: the moment of the latest construction or of the latest cleanup that
        /// ran without an open; tests that never opened a connection are timed from it.
        /// </summary>
        static private DateTime lastChildTestCompleted;
        internal static long lastTestID = 100;
        internal bool highlightForSearch;
        public cMyTestLabel LastLabelUsed;
        public Panel testPanel;

        public cAutoDiagnostic()
        {

            testID = lastTestID++;
            errorLevel = eAutoErrorLevel.eNone;
            category = eTestCategory.SMP;
            KB = string.Empty;
            AdditionalTestInfo = string.Empty;
            testResults = defaultResult;
            testDetails = string.Empty;
            Hint = string.Empty;
            baseSQlQuery = string.Empty;
            baseDetailsSQlQuery = string.Empty;
            runOnlyOnNS = false;
            connection = null;
            transaction = null;
            command = null;
            reader = null;
            transactionName = string.Format("SMPDiag{0}", DateTime.Now.ToString());
            consoleLinkItemGuid = Guid.Empty;
            consoleLinkNonGuid = string.Empty;
            startTimeSet = false;
            highlightForSearch = false;
            LastLabelUsed = null;

            testPanel = new Panel();
            // Replaces the SMP value set above, so category stays NONE unless the subclass
            // constructor sets it.
            category = eTestCategory.NONE;
            // Resets the shared timing base on every construction, which affects how tests without
            // an open are timed.
            lastChildTestCompleted = System.DateTime.Now;
            testPanel.BackColor = System.Drawing.Color.Transparent;
            testPanel.AutoSize = true;
            testPanel.Padding = new System.Windows.Forms.Padding(0);
            testPanel.Margin = new System.Windows.Forms.Padding(1);
        }

        /// <summary>
        /// Runs cleanup again at finalization; reader, transaction and connection are touched only
        /// if the connection is still open.
        /// </summary>
        ~cAutoDiagnostic()
        {
            cleanUpSQLConnection();
        }

        /// <summary>
        /// Combines category name and ID, e.g. SQL_100 for the first test built when its subclass
        /// sets the SQL category.
        /// </summary>
        internal string getID()
        {
            return string.Format("{0}_{1}", getCategory(), testID);
        }

        /// <summary>
        /// Must be called before a subclass uses command or reader: it opens a new connection from
        /// DatabaseSettings, begins the named transaction and builds a command bound to both.
        /// </summary>
        internal void openSQLConnection()
        {
            this.highlightForSearch = false;
            this.connection = new System.Data.SqlClient.SqlConnection(DatabaseSettings.getFullConnectionString());
            this.connection.Open();
            this.transaction = this.connection.BeginTransaction(transactionName);
            this.command = new System.Data.SqlClient.SqlCommand();
            this.command.Connection = this.connection;
            this.command.Transaction = this.transaction;

            // Runs once per process: the flag is set before querying, so if either query throws,
            // later tests keep isParent false and do not try again.
            if (!DatabaseSettings.checkedIfParent)
            {
                DatabaseSettings.checkedIfParent = true;
                DatabaseSettings.isParent = false;
                this.command.CommandText = isParentQuery;
                this.reader = this.command.ExecuteReader();

                // The loop only checks whether any row exists; the break stops after the first.
                while (this.reader.Read())
                {
                    DatabaseSettings.isParent = true;
                    break;
                }
                this.reader.Close();

                this.command.CommandText = nsURLQuery;
                this.reader = this.command.ExecuteReader();

                while (this.reader.Read())
                {
                    // Column 0 is the Web column; its /NS/ segment is swapped for /console/, so
                    // .../NS/ becomes .../console/.
                    DatabaseSettings.SMPURL = this.reader[0].ToString().Replace(@"/NS/", @"/console/");
                    DatabaseSettings.SMPName = this.reader["name"].ToString();
                    break;
                }
                this.reader.Close();
            }

            // Every test's command carries @DBName and @IsParent, so subclass queries can refer to
            // them.
            this.command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DBName", DatabaseSettings.database));
            this.command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IsParent", DatabaseSettings.isParent));
            // Timing starts after connecting and after the one-time parent check, so neither is
            // counted in testRunTime.
            startTime = DateTime.Now;
            startTimeSet = true;
        }

        /// <summary>
        /// Records testRunTime and closes the connection; subclasses call it after their queries,
        /// and the finalizer calls it again.
        /// </summary>
        internal void cleanUpSQLConnection()
        {
            if (startTimeSet)
            {
                this.testRunTime = System.DateTime.Now - startTime;
            }
            else
            {
                // Without an open, run time is the gap since the last construction or such
                // cleanup, e.g. a cleanup 3 seconds after the latest construction gives 3 seconds.
                this.testRunTime = DateTime.Now - lastChildTestCompleted;
                lastChildTestCompleted = System.DateTime.Now;
            }
            // Each step has its own try, so a failure closing the reader does not stop the
            // rollback or the close.
            if (this.connection != null && this.connection.State != System.Data.ConnectionState.Closed)
            {
                try
                {
                    if (this.reader != null && !this.reader.IsClosed)
                    {
                        this.reader.Close();
                    }
                }
                catch (Exception)
                { }

                try
                {
                    if (this.transaction != null)
                    {
                        // Rolls back rather than commits, so nothing a test's SQL changed through
                        // this transaction is kept.
                        this.transaction.Rollback(this.transactionName);
                    }
                }
                catch (Exception) //sometimes the transaction has been lost already for some reason, to capture and ignore this error.
                { }
                this.connection.Close();
            }
        }

        internal string getKB()
        {
            return KB;
        }

        protected void setKB(string tempKB)
        {
            KB = tempKB;
        }

        internal string getAdditionalTestInfo()
        {
            return this.AdditionalTestInfo;
        }

        internal void setAdditionalTestInfo(string tempDetails)
        {
            AdditionalTestInfo = tempDetails;
        }

        internal String getTestResults()
        {
            return this.testResults;
        }

        internal String getTestDetails()
        {
            return this.testDetails;
        }

        internal eAutoErrorLevel getErrorLevel()
        {
            return errorLevel;
        }

        internal string GetSQL()
        {
            return this.baseSQlQuery;
        }

        internal void setTestDetails(string details)
        {
            this.testDetails = details;
        }

        internal string getSQLDetails()
        {
            return this.baseDetailsSQlQuery;
        }

        internal Guid getConsoleLinkItemGuid()
        {
            return this.consoleLinkItemGuid;
        }

        internal void setConsoleLinkItemGuid(Guid guid)
        {
            this.consoleLinkItemGuid = guid;
        }

        internal string getConsoleLinkNonGuid()
        {
            return this.consoleLinkNonGuid;
        }

        internal void setConsoleLinkNonGuid(string link)
        {
            this.consoleLinkNonGuid = link;
        }

        internal eTestCategory getCategory()
        {
            return this.category;
        }

        internal string getExtraDetails()
        {
            return this.AdditionalTestInfo;
        }

        /// <summary>
        /// Each subclass runs its check here and returns itself with errorLevel and testResults
        /// filled in.
        /// </summary>
        internal abstract cAutoDiagnostic runTest();
    }
}
