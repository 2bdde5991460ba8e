/*
 * Finds disk images whose recorded OS type starts with neither Windows nor Linux, and reports how
 * many there are. The SQL computes both the summary text and the error level, so runTest only
 * copies them from the first row. The details query lists the same images with their name, OS,
 * tool, creation date and GUIDs.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestDSOSType : cAutoDiagnostic
    {
        public cTestDSOSType()
        {
            setKB("TECH193873");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("6cc378bd-8d47-4ee6-9c59-967b87043099"));
            category = eTestCategory.DS;
        }

        /// <summary>
        /// A NULL OsType makes the NOT (... LIKE ...) test unknown, so such images are not counted.
        /// Three bad images give the summary "Images with unknown OS Type: 3" and errorLevel 1;
        /// none gives 0 and 2.
        /// </summary>
        const string SQlQuery =
"DECLARE @badImages INT\r\nDECLARE @errorLevel INT\r\n\r\nSET @badImages =\r\n(\r\nSELECT COUNT(*)--rir.Name\r\n\tFROM Inv_Image_Resource_Component irc\r\n\t\tJOIN RM_ResourceImage_Resource rir ON rir.Guid = irc._ResourceGuid\r\n\tWHERE NOT (irc.OsType like 'Windows%' OR irc.OsType like 'Linux%')\r\n\t\tAND rir.Deleted = 0\r\n\t\tAND irc.ImageType = 1\r\n)\r\n\r\nSET @errorLevel =\r\n(\r\n\tCASE\r\n\t\tWHEN @badImages > 0\r\n\t\t\tTHEN 1\r\n\t\tELSE 2\r\n\tEND\r\n)\r\n\r\nSELECT\r\n\t 'summary' = 'Images with unknown OS Type: ' + CAST(@badImages AS VARCHAR)\r\n\t,'errorLevel' = @errorLevel";

        const string detailsSQlQuery =
"SELECT\r\n 'Image Name' = rir.Name\r\n,'OS' = irc.OsType\r\n,'Image Tool' = irc.ImageTool\r\n,'Created Date' = rir.CreatedDate\r\n,'Guid' = rir.Guid\r\n,'Package Guid' = irc.PackageGuid\r\n\tFROM Inv_Image_Resource_Component irc\r\n\t\tJOIN RM_ResourceImage_Resource rir ON rir.Guid = irc._ResourceGuid\r\n\tWHERE NOT (irc.OsType like 'Windows%' OR irc.OsType like 'Linux%') --Image type isn't Windows or Linux\r\n\t\tAND rir.Deleted = 0 --Not deleted\r\n\t\tAND irc.ImageType = 1 --Disk Image";

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // These column names must match the aliases in SQlQuery; a missing column
                    // throws and is reported through the catch.
                    errorLevel = (eAutoErrorLevel)Int32.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }

            return this;
        }

    }
}
