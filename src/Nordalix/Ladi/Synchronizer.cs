/*
 * Sends directory group membership to a SQL Server database in batches. Synchronize first reads
 * the group list and the attribute list as XML from stored procedures, loads members from that XML
 * through COMADGroupMembers, and then sends one batch at a time, together with the group XML, to
 * lsp_adsynchronize until the members run out or Cancel is called. Each database step opens its
 * own connection built from SqlServer and SqlDatabase, and when LogDirectory is set the loaded and
 * batched XML is also written there as files.
 */
namespace Nordalix.Ladi
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;

    public class Synchronizer
    {
        /// <summary>
        /// Set by Cancel and cleared when Synchronize starts; it is only checked between batches,
        /// so a batch already sent finishes first.
        /// </summary>
        private bool _cancel;

        public Synchronizer()
        {
            // Fifty members per batch unless the caller sets another size before Synchronize.
            this.BatchSize = 50;
        }

        public int BatchSize { get; set; }

        /// <summary>
        /// Rebuilt on every read from the current server and database, using Windows integrated
        /// authentication.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                return string.Format(
                    "Data Source={0};Initial Catalog={1};Integrated Security=SSPI",
                    this.SqlServer,
                    this.SqlDatabase);
            }
        }

        public bool IsRunning { get; private set; }

        public string LogDirectory { get; set; }

        public string SqlDatabase { get; set; }

        public string SqlServer { get; set; }

        public void Cancel()
        {
            this._cancel = true;
        }

        /// <summary>
        /// Wraps every element returned by lsp_adgetattributes in a single attributes root and
        /// returns it as a string.
        /// </summary>
        private string GetAttributes()
        {
            using (var connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();

                Logger.LogDebug("Retrieving attributes using lsp_adgetattributes...");
                XElement xmlAttributes = new XElement("attributes");
                SqlCommand command = new SqlCommand
                {
                    Connection = connection,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "lsp_adgetattributes"
                };

                XmlReader reader = command.ExecuteXmlReader();

                // IsStartElement moves to the next content node and ReadOuterXml consumes the
                // whole element, so each top-level fragment of the result becomes one child of the
                // root.
                while (!reader.EOF)
                {
                    if (reader.IsStartElement())
                    {
                        xmlAttributes.Add(XElement.Parse(reader.ReadOuterXml()));
                    }
                }

                return xmlAttributes.ToString();
            }
        }

        /// <summary>
        /// Asks lsp_adgetgroups to include database groups; if that call throws for any reason, the
        /// procedure is run again without the parameter and its elements go into the same groups
        /// root.
        /// </summary>
        private string GetGroups()
        {
            using (var connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();

                Logger.LogDebug("Retrieving groups using lsp_adgetgroups...");
                XElement xmlGroups = new XElement("groups");

                try
                {
                    SqlCommand command = new SqlCommand
                    {
                        Connection = connection,
                        CommandType = CommandType.StoredProcedure,
                        CommandText = "lsp_adgetgroups"
                    };

                    command.Parameters.Add(new SqlParameter("@@includedbgroup", SqlDbType.Int) { Value = 1 });

                    XmlReader reader = command.ExecuteXmlReader();

                    while (!reader.EOF)
                    {
                        if (reader.IsStartElement())
                        {
                            xmlGroups.Add(XElement.Parse(reader.ReadOuterXml()));
                        }
                    }
                }
                catch
                {
                    // Since we use an overloaded stored procedure we must have backwards compatibility.
                    SqlCommand command = new SqlCommand
                    {
                        Connection = connection,
                        CommandType = CommandType.StoredProcedure,
                        CommandText = "lsp_adgetgroups"
                    };

                    XmlReader reader = command.ExecuteXmlReader();

                    while (!reader.EOF)
                    {
                        if (reader.IsStartElement())
                        {
                            xmlGroups.Add(XElement.Parse(reader.ReadOuterXml()));
                        }
                    }
                }

                return xmlGroups.ToString();
            }
        }

        /// <summary>
        /// Returns true when any batch reported a change. Failures while reading groups, attributes
        /// or members reach the caller, but IsRunning is cleared in every case; a failing batch is
        /// only logged and later batches still run.
        /// </summary>
        public bool Synchronize()
        {
            this.IsRunning = true;
            this._cancel = false;

            try
            {
                if (!string.IsNullOrWhiteSpace(this.LogDirectory))
                {
                    // A failure to create the log directory is ignored; the later dumps then fail
                    // silently as well.
                    Directory.CreateDirectory(this.LogDirectory);
                }
            }
            catch
            {
            }

            try
            {
                string xmlGroups = this.GetGroups();
                string xmlAttributes = this.GetAttributes();
                Logger.LogDebug("Loading all group members...");
                var members = new COMADGroupMembers { BatchSize = this.BatchSize };
                members.Load(xmlGroups, xmlAttributes);
                // all.xml holds every loaded member before batching starts.
                this.DumpXml(members.Xml, "all.xml");

                int batchCount = 0;
                var hasChanged = false;
                while (!members.IsEndOfFile && !this._cancel)
                {
                    var batch = members.GetBatch();
                    // Batch files are numbered from 1, so the first one is batch-1.xml.
                    this.DumpXml(batch, string.Format("batch-{0}.xml", ++batchCount));
                    Logger.LogDebug(string.Format("Synchronizing batch {0}...", batchCount));
                    this.SynchronizeBatch(xmlGroups, batch, ref hasChanged);
                }

                return hasChanged;
            }
            finally
            {
                this.IsRunning = false;
            }
        }

        /// <summary>
        /// Runs lsp_adsynchronize for one batch on its own connection with a 1000-second timeout,
        /// passing the batch and the full group XML. hasChanged is only ever set to true here, so
        /// one changed batch keeps the whole run marked as changed; any exception is logged and
        /// swallowed.
        /// </summary>
        private void SynchronizeBatch(string groups, string batch, ref bool hasChanged)
        {
            try
            {
                using (var connection = new SqlConnection(this.ConnectionString))
                {
                    connection.Open();

                    SqlCommand command = new SqlCommand
                                             {
                                                 Connection = connection,
                                                 CommandTimeout = 1000,
                                                 CommandType = CommandType.StoredProcedure,
                                                 CommandText = "lsp_adsynchronize"
                                             };

                    command.Parameters.Add(new SqlParameter("@@haschanged", SqlDbType.Int)
                    {
                        Direction = ParameterDirection.Output
                    });

                    // Both XML strings are parsed as element fragments to fill the xml-typed
                    // parameters.
                    command.Parameters.Add(new SqlParameter("@@xml", SqlDbType.Xml)
                                           {
                                               Value = new System.Data.SqlTypes.SqlXml(
                                                   new XmlTextReader(batch, XmlNodeType.Element, null))
                                           });

                    command.Parameters.Add(new SqlParameter("@@groupxml", SqlDbType.Xml)
                    {
                        Value = new System.Data.SqlTypes.SqlXml(
                            new XmlTextReader(groups, XmlNodeType.Element, null))
                    });

                    command.ExecuteNonQuery();

                    if ((int) command.Parameters["@@haschanged"].Value != 0)
                    {
                        hasChanged = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to synchronize batch.", ex);
            }
        }

        /// <summary>
        /// Reparses the XML and saves it under LogDirectory; an empty LogDirectory skips the dump,
        /// and a null one or any parse or write error is swallowed by the catch.
        /// </summary>
        private void DumpXml(string xml, string filename)
        {
            try
            {
                if (this.LogDirectory.Length == 0)
                {
                    return;
                }

                XElement xel = XElement.Parse(xml);
                xel.Save(Path.Combine(this.LogDirectory, filename));
            }
            catch
            {
            }
        }
    }
}
