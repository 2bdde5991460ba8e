/*
 * Counts the "Altiris Agent" rows in agent inventory that join to computers, reports the hardware
 * recommendation the SQL picks for that count, and adds this machine's core count, installed RAM
 * and a virtual or physical label. runTest runs the query on the connection opened by
 * openSQLConnection, sets errorLevel from the count, then reads WMI and rebuilds testResults with
 * those figures in front. Any exception from SQL, parsing or WMI replaces the result with an
 * eTestException message.
 */
using System;
using System.Windows.Forms;
using System.Management;

namespace SMPDiag
{
    class cTestAgentCount : cAutoDiagnostic
    {
        /// <summary>
        /// Returns one row of three columns: the agent count, the recommendation from the first
        /// CASE bound the count does not exceed (3,200 agents passes 1000 and matches 5000), and a
        /// count of virtual machine rows in one fixed collection.
        /// </summary>
        const string SQlQuery =
                "select " +
                "\r\n	COUNT (ac._ResourceGuid), " +
                "\r\n	CASE " +
                "\r\n		   WHEN COUNT (ac._ResourceGuid) <= 1000 then '4 Cores, 16 GB Ram, SAS 10k in high-performance disk array'" +
                "\r\n		   WHEN COUNT (ac._ResourceGuid) <= 5000 then '8 Cores, 24 GB Ram, SSD or SAS in RAID 10 configuration'" +
                "\r\n		   WHEN COUNT (ac._ResourceGuid) <= 10000 then '8 Cores, 32 GB Ram, SAS 15k in high-performance disk array'" +
                "\r\n		   WHEN COUNT (ac._ResourceGuid) <= 20000 then '8 Cores, 48 GB Ram, SSD or SAS 15k equivalent in a high-performance disk array'" +
                "\r\n		   ELSE 'A child SMP should never manage more than 20,000 nodes'" +
                "\r\n	END,	" +
                "\r\n	(" +
                "\r\n		SELECT COUNT(vmns.Guid) FROM (" +
                "\r\n		SELECT vm.Guid" +
                "\r\n			FROM vRM_Virtual_Machine vm" +
                "\r\n			JOIN CollectionMembership cm on cm.ResourceGuid = vm.Guid" +
                "\r\n		WHERE cm.CollectionGuid = 'ECDBDB8D-7386-482E-96A6-AE5E5FB94AF0'" +
                "\r\n		) AS vmns" +
                "\r\n	)	" +
                "\r\nfrom Inv_AeX_AC_Client_Agent ac " +
                "\r\n    join vRM_Computer c on c.Guid = ac._ResourceGuid" +
                "\r\nwhere ac.[Agent Name] = 'Altiris Agent'";

        const string detailsSQlQuery =
            "";

        private long agentCount = 0;
        /// <summary>
        /// Holds the query's third column; only the value 1 prints as "Virtual", and every other
        /// count prints "Physical".
        /// </summary>
        private long isVM = 0;//0 = false; 1 = true;
        private string resultText = string.Empty;

        public cTestAgentCount()
        {
            setKB("DOC4827");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = "";
            category = eTestCategory.SMP;
            setAdditionalTestInfo("This test counts the number of agents recorded by this SMP server and maps it to hardware recommendations.");
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                // COUNT without GROUP BY always yields exactly one row, so each field is assigned
                // once.
                while (reader.Read())
                {
                    agentCount = long.Parse(reader[0].ToString());
                    resultText = reader[1].ToString();
                    isVM = long.Parse(reader[2].ToString());
                }
                cleanUpSQLConnection();

                // Matches the SQL's ELSE bound: 20,000 agents stays Information, while 20,001
                // raises Action.
                if (agentCount > 20000)
                {
                    errorLevel = eAutoErrorLevel.Action; 
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                }

                testResults = string.Format("Agents: {0:n0}  Requirements: {1}", agentCount, resultText);


                //Get RAM
                double memory = 0;
                ObjectQuery query =
                        new ObjectQuery("select * from Win32_PhysicalMemory");
                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(query);
                ManagementObjectCollection information =
                    searcher.Get();
                foreach (ManagementObject o in information)
                {
                    // Capacity is given per memory module in bytes, so the sum is total installed
                    // RAM; two 8 GB modules add up to 17,179,869,184.
                    memory += Convert.ToDouble(o.GetPropertyValue("Capacity"));
                }

                //Get Processors.
                int procCount = 0;
                ManagementObjectSearcher mbs = new ManagementObjectSearcher("Select * from Win32_Processor");
                    ManagementObjectCollection moc1 = mbs.Get();
                    foreach (ManagementObject mo in moc1)
                    {
                        // Adds NumberOfCores across every processor, so two 4-core CPUs give 8.
                        procCount += int.Parse(mo["NumberOfCores"].ToString());
                    }

                    //Save System Info
                    testResults = string.Format("{3} cores: {0}; Ram {1:n0} GB; {2}", procCount, (memory / 1073741824), testResults, isVM == 1 ? "Virtual" : "Physical");
                }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }

            return this;
        }
    }
}
