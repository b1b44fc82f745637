/*
 * Implements a service whose operations let a client, identified by a technik login name and
 * heslo, write records into SQL Server tables and read rozbor data back. The database operations
 * each open and close their own SqlConnection from the shared static connectionString. Send
 * methods authenticate through autorizace_v2, which yields the technik's Kod. The batch uploads
 * SendHzop, SendKufr and SendRP also require autorizaceRozboru to tie the rozbor to that Kod.
 * SendHzop and SendRP first replace the rozbor's rows in a staging table and then MERGE them into
 * the main table, while Receive methods authenticate through autorizaceUzivatele, run one SELECT
 * and map each row into a result object.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace EKU_WcfService {
    /// <summary>
    /// Holds no instance state: the only shared data is the static logger and configuration values.
    /// Each database operation opens, uses and closes its own SqlConnection, so concurrent calls
    /// never share a connection.
    /// </summary>
    public class EkuService : IEkuService {

        /// <summary>
        /// One log4net logger for the whole type, named after EkuService; the methods write their
        /// warnings and caught exceptions here instead of rethrowing them, so the log is the only
        /// place failure details survive.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read once, when the type is initialized; a missing "EKU" entry makes the indexer return
        /// null, the ConnectionString access then throws, and the type cannot be used at all.
        /// </summary>
        static string connectionString = ConfigurationManager.ConnectionStrings["EKU"].ConnectionString;
        /// <summary>
        /// Read in the same static initialization; a missing appSettings key gives null and the
        /// ToString call throws during type initialization, so the key must be present for the
        /// service to start.
        /// </summary>
        static string temppath = ConfigurationManager.AppSettings["temppath"].ToString();

        /// <summary>
        /// Returns a fixed version string without opening a connection, so it answers even when the
        /// database cannot be reached.
        /// </summary>
        public string GetVersion() {
            return "v1.0";
        }

        /// <summary>
        /// Odeslání objednání boxů
        /// </summary>
        public bool SendObjednani( string technik, string heslo, Objednani data) {

            // autorizace_v2 returns the technik's Kod or an empty string; its Open runs before any
            // try block here, so a connection failure during this check leaves the method as an
            // exception instead of as the false returned below.
            string userName = autorizace_v2(technik, heslo);
            // An empty Kod means no KK_Technik row matched both technik and heslo, the Kod was
            // NULL, or the lookup threw; in every case nothing is written and the caller gets
            // false.
            if (string.IsNullOrEmpty(userName)) {
                logger.Warn("Neautorizovaný požadavek od:" + userName);
                return false;
            }

            // The connection is created per call and closed in the finally block, which runs after
            // either return in the try and after the catch.
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                // SendObjednani, SendFasovani and SendUlozeni all write one row to BednyMobil with
                // this same column list and differ only in the akce code and in how rp and bedny
                // are filled.
                SqlCommand sqlCommand1 = new SqlCommand(@"INSERT INTO [BednyMobil]
                               ([akce]
                               ,[technik]
                               ,[misto]
                               ,[rp]
                               ,[bedny]
                               ,[datumcas])
                         VALUES
                               (@akce
                               ,@technik
                               ,@misto
                               ,@rp
                               ,@bedny
                               ,@datumcas);", sqlConnection);

                // akce 3 marks this operation's rows; SendFasovani writes 1 and SendUlozeni writes
                // 2 into the same column, so within BednyMobil this value is what separates rows
                // of the three operations.
                sqlCommand1.Parameters.AddWithValue("@akce", 3);
                // The technik column receives the login name exactly as passed in, not the Kod
                // that autorizace_v2 returned.
                sqlCommand1.Parameters.AddWithValue("@technik", technik);
                // A null data argument throws here; that NullReferenceException is inside the try,
                // so it is logged and turned into false.
                sqlCommand1.Parameters.AddWithValue("@misto", data.misto);
                // rp is always stored as SQL NULL for this operation; DBNull.Value is used because
                // a plain C# null would leave the parameter without a value and SQL Server would
                // reject the command.
                sqlCommand1.Parameters.AddWithValue("@rp", DBNull.Value);
                // datumcas is the service host's local time at the moment of the insert, not a
                // time supplied by the client.
                sqlCommand1.Parameters.AddWithValue("@datumcas", DateTime.Now);
                // The bedny column receives data.datum here, whereas SendFasovani and SendUlozeni
                // store a comma-joined list of bedny in it.
                sqlCommand1.Parameters.AddWithValue("@bedny", data.datum);

                // ExecuteNonQuery returns the affected row count; a single-row INSERT gives 1 on
                // success, and any other count is reported as false.
                if (sqlCommand1.ExecuteNonQuery() == 1) {
                    return true;
                }
                else {
                    return false;
                }
            }
            catch (Exception ex) {
                // Failures from Open, from reading data or from the INSERT all end here and reach
                // the caller only as false; the exception details exist only in the log.
                logger.Error("SendObjednani ex", ex);
                return false;
            }
            finally {
                sqlConnection.Close();
            }
        }

        /// <summary>
        /// Odeslání fasování boxů
        /// </summary>
        public bool SendFasovani( string technik, string heslo, Fasovani data) {

            // Same gate as in SendObjednani: the insert only runs when autorizace_v2 found a Kod
            // for this login.
            string userName = autorizace_v2(technik, heslo);
            if (string.IsNullOrEmpty(userName)) {
                logger.Warn("Neautorizovaný požadavek od:" + userName);
                return false;
            }

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                SqlCommand sqlCommand1 = new SqlCommand(@"INSERT INTO [BednyMobil]
                               ([akce]
                               ,[technik]
                               ,[misto]
                               ,[rp]
                               ,[bedny]
                               ,[datumcas])
                         VALUES
                               (@akce
                               ,@technik
                               ,@misto
                               ,@rp
                               ,@bedny
                               ,@datumcas);", sqlConnection);

                // akce 1 identifies this operation's rows; rp is left NULL as in SendObjednani.
                sqlCommand1.Parameters.AddWithValue("@akce", 1);
                sqlCommand1.Parameters.AddWithValue("@technik", technik);
                sqlCommand1.Parameters.AddWithValue("@misto", data.misto);
                sqlCommand1.Parameters.AddWithValue("@rp", DBNull.Value);
                sqlCommand1.Parameters.AddWithValue("@datumcas", DateTime.Now);
                // The bedny collection is flattened into one string, for example items 12, 15 and
                // 20 become "12,15,20" and an empty collection becomes an empty string; a null
                // collection makes string.Join throw ArgumentNullException, which the catch turns
                // into false.
                sqlCommand1.Parameters.AddWithValue("@bedny", string.Join(",", data.bedny));

                if (sqlCommand1.ExecuteNonQuery() == 1) {
                    return true;
                }
                else {
                    return false;
                }
            }
            catch (Exception ex) {
                logger.Error("SendFasovani ex", ex);
                return false;
            }
            finally {
                sqlConnection.Close();
            }
        }

        /// <summary>
        /// Odeslání uložení boxů
        /// </summary>
        public bool SendUlozeni( string technik, string heslo, Ulozeni data) {

            // Authentication as in the two methods above; the Kod only serves as a gate here and
            // is not stored, since the technik column again gets the login name.
            string userName = autorizace_v2(technik, heslo);
            if (string.IsNullOrEmpty(userName)) {
                logger.Warn("Neautorizovaný požadavek od:" + userName);
                return false;
            }

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                SqlCommand sqlCommand1 = new SqlCommand(@"INSERT INTO [BednyMobil]
                               ([akce]
                               ,[technik]
                               ,[misto]
                               ,[rp]
                               ,[bedny]
                               ,[datumcas])
                         VALUES
                               (@akce
                               ,@technik
                               ,@misto
                               ,@rp
                               ,@bedny
                               ,@datumcas);", sqlConnection);

                // akce 2 identifies this operation; unlike the other two BednyMobil writers it
                // stores data.rp instead of NULL.
                sqlCommand1.Parameters.AddWithValue("@akce", 2);
                sqlCommand1.Parameters.AddWithValue("@technik", technik);
                sqlCommand1.Parameters.AddWithValue("@misto", data.misto);
                sqlCommand1.Parameters.AddWithValue("@rp", data.rp);
                sqlCommand1.Parameters.AddWithValue("@datumcas", DateTime.Now);
                // Same comma-joined encoding of bedny as in SendFasovani, so readers of the column
                // see one format for both operations.
                sqlCommand1.Parameters.AddWithValue("@bedny", String.Join(",", data.bedny));

                if (sqlCommand1.ExecuteNonQuery() == 1) {
                    return true;
                }
                else {
                    return false;
                }
            }
            catch (Exception ex) {
                logger.Error("SendUlozeni ex", ex);
                return false;
            }
            finally {
                sqlConnection.Close();
            }
        }

        /// <summary>
        /// Uploads the client's set of KK_HZOP rows for one rozbor: it replaces that rozbor's rows
        /// in the KK_HZOP_Send staging table, then MERGEs the staging data into KK_HZOP and returns
        /// the ID strings of the KK_HZOP rows that were inserted, updated or deleted. On failed
        /// authorization the list holds one message text instead of IDs, so the two outcomes differ
        /// only by content. Database errors after authorization are logged and give a shorter or
        /// empty list rather than an exception.
        /// </summary>
        public List<String> SendHzop(string technik, string heslo, int rozborId, List<KK_HZOP> data) {
            List<String> result = new List<string>();

            string userName = autorizace_v2(technik, heslo);
            // Both checks must pass: the login must resolve to a Kod, and autorizaceRozboru must
            // find a KK_Rozbory row with this rozborId whose TechnikKod is that Kod. With an empty
            // Kod the || short-circuits and the rozbor lookup is skipped.
            if (string.IsNullOrEmpty(userName) || !autorizaceRozboru(userName, rozborId)) {
                logger.Warn("Neautorizovaný požadavek od:" + technik);
                // The only entry of this method that is not an ID; the message carries technik as
                // sent by the caller.
                result.Add("Neautorizovaný požadavek od:" + technik);
                return result;
            }


            // This one connection is shared by the delete, the row inserts and the later MERGE; it
            // stays open across both try blocks and is closed only in the second finally.
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //smazat stare
                string sql = @"INSERT INTO [KK_HZOP_Send]( [ID], [RozborID], [Zeme], [Zvire], [Zmena], [Oteleni], [Obvod], [Pohlavi], [Prubeh], [TeleZeme], [TeleCislo], [Obojek], [Poznamka], [Chyba], [ManualneZmeneno], [OK], [Smazat], TechnikKod )
                                VALUES( @ID, @RozborID, @Zeme, @Zvire, @Zmena, @Oteleni, @Obvod, @Pohlavi, @Prubeh, @TeleZeme, @TeleCislo, @Obojek, @Poznamka, @Chyba, @ManualneZmeneno, @OK, @Smazat, @TechnikKod );";
                // The delete runs only when rows were sent, so an empty list leaves earlier
                // staging rows of this rozbor in place and the MERGE below applies them again. A
                // null list makes Count() throw ArgumentNullException, which the outer catch logs
                // before the MERGE still runs.
                if (data.Count() > 0) {
                    try {
                        // Clearing by rozborId keeps staging rows of other rozbors intact, which
                        // is why the MERGE below also filters on @RozborID.
                        SqlCommand sqlCommand0 = new SqlCommand("DELETE FROM [KK_HZOP_Send] WHERE [RozborID] = @RozborID;", sqlConnection);
                        sqlCommand0.Parameters.AddWithValue("RozborID", rozborId);
                        sqlCommand0.ExecuteNonQuery();
                    } catch (Exception ex) {
                        // If the old staging rows cannot be removed, the method stops before
                        // inserting or merging and returns the still empty list. Close is called
                        // explicitly because this try has no finally and the later finally is not
                        // reached on this path.
                        logger.Warn("Nebyla smazana stara data KK_HZOP_Send! rozborId:" + rozborId + ",technik:" + userName + ",ex:" + ex.ToString());
                        sqlConnection.Close();
                        return result;
                    }
                }

                //vlozit nova    
                foreach(KK_HZOP row in data) {                

                    // Each row gets its own command inside its own try, so one failing row is
                    // logged and skipped while the others are still staged; no transaction spans
                    // the loop, so rows staged before a failure stay staged.
                    try {
                        SqlCommand sqlCommand1 = new SqlCommand(sql, sqlConnection);
                        sqlCommand1.Parameters.AddWithValue("@ID", row.ID);
                        // The staging row takes RozborID from the row itself rather than from
                        // rozborId; the MERGE below only picks up staged rows whose RozborID
                        // equals rozborId.
                        sqlCommand1.Parameters.AddWithValue("@RozborID", row.RozborID);
                        sqlCommand1.Parameters.AddWithValue("@Zvire", row.Zvire);

                        // Each nullable text field is turned into DBNull.Value when null, because
                        // AddWithValue with a C# null leaves the parameter unset and SQL Server
                        // then rejects the whole INSERT for a missing parameter.
                        if (row.Zeme != null)
                            sqlCommand1.Parameters.AddWithValue("@Zeme", row.Zeme);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Zeme", DBNull.Value);

                        if (row.Oteleni != null)
                            sqlCommand1.Parameters.AddWithValue("@Oteleni", row.Oteleni);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Oteleni", DBNull.Value);

                        if (row.Zmena != null)
                            sqlCommand1.Parameters.AddWithValue("@Zmena", row.Zmena);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Zmena", DBNull.Value);

                        if (row.Obvod != null)
                            sqlCommand1.Parameters.AddWithValue("@Obvod", row.Obvod);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Obvod", DBNull.Value);

                        if (row.Pohlavi != null)
                            sqlCommand1.Parameters.AddWithValue("@Pohlavi", row.Pohlavi);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Pohlavi", DBNull.Value);

                        if (row.Prubeh != null)
                            sqlCommand1.Parameters.AddWithValue("@Prubeh", row.Prubeh);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Prubeh", DBNull.Value);

                        if (row.TeleZeme != null)
                            sqlCommand1.Parameters.AddWithValue("@TeleZeme", row.TeleZeme);
                        else
                            sqlCommand1.Parameters.AddWithValue("@TeleZeme", DBNull.Value);

                        if (row.TeleCislo != null)
                            sqlCommand1.Parameters.AddWithValue("@TeleCislo", row.TeleCislo);
                        else
                            sqlCommand1.Parameters.AddWithValue("@TeleCislo", DBNull.Value);

                        if (row.Obojek != null)
                            sqlCommand1.Parameters.AddWithValue("@Obojek", row.Obojek);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Obojek", DBNull.Value);

                        if (row.Poznamka != null)
                            sqlCommand1.Parameters.AddWithValue("@Poznamka", row.Poznamka);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Poznamka", DBNull.Value);

                        // Chyba is always staged as NULL, and the MERGE copies it into KK_HZOP on
                        // both insert and update, so each upload of a row clears any Chyba value
                        // stored for it.
                        sqlCommand1.Parameters.AddWithValue("@Chyba", DBNull.Value);

                        // ManualneZmeneno and OK are staged but the MERGE below does not copy them
                        // into KK_HZOP; Smazat is read by the MERGE to choose between update and
                        // delete.
                        sqlCommand1.Parameters.AddWithValue("@ManualneZmeneno", row.ManualneZmeneno);
                        sqlCommand1.Parameters.AddWithValue("@OK", row.OK);
                        sqlCommand1.Parameters.AddWithValue("@Smazat", row.Smazat);
                        // TechnikKod records the Kod resolved by autorizace_v2, not the login
                        // name.
                        sqlCommand1.Parameters.AddWithValue("@TechnikKod", userName);
                        sqlCommand1.ExecuteNonQuery();
                    }
                    catch (Exception ex) {
                        logger.Error("Send HZOP sqlInsert ex", ex);
                        continue;
                    }
                }
            }
            catch (Exception ex) {
                // Errors outside the per-row catches, such as a failed Open or a null list, land
                // here; execution then continues to the MERGE, which works on whatever the staging
                // table holds for this rozbor, and fails in turn if the connection never opened.
                logger.Error("SendHzop ex", ex);
            }

            //Merge KK_HZOP <- KK_HZOP_Send
            //Using: 
                    //data:: result - KK_HZOP.ID
                    //meta:: ->insert: WHEN NOT MATCHED BY TARGET AND S.RozborID = @RozborID THEN INSERT ...
                    //meta:: ->update: WHEN MATCHED THEN UPDATE SET T.[Zeme] = S.[Zeme], T.[Zvire] = S.[Zvire], T.[Zmena] = S.[Zmena], T.[Oteleni] = S.[Oteleni], T.[Obvod] = S.[Obvod], T.[Pohlavi] = S.[Pohlavi], T.[Prubeh] = S.[Prubeh], T.[TeleZeme] = S.[TeleZeme], T.[TeleCislo] = S.[TeleCislo], T.[Obojek] = S.[Obojek], T.[Poznamka] = S.[Poznamka], T.[Chyba] = S.[Chyba] 
                    //meta:: ->delete: WHEN MATCHED AND S.Smazat = 1 THEN DELETE ...
            try {

                // The MERGE pairs staged and existing rows by ID, restricted to staging rows of
                // this rozbor. Unmatched staged rows are inserted; matched ones are updated when
                // Smazat is NULL or 0 and deleted when it is 1. KK_HZOP rows absent from staging
                // are never touched, since there is no WHEN NOT MATCHED BY SOURCE branch. OUTPUT
                // writes each action with the IDs before and after into @MergeOutput, and the
                // closing SELECT returns that table.
                SqlCommand sqlCommand2 = new SqlCommand(@"  DECLARE @MergeOutput TABLE 
                                        ( 
                                        ActionType NVARCHAR(10), 
                                        DeletedID uniqueidentifier, 
                                        InsertedID uniqueidentifier 
                                        ); 
                                        MERGE KK_HZOP AS T 
                                        USING KK_HZOP_Send AS S 
                                        ON (T.ID = S.ID AND S.RozborID = @RozborID) 
                                        WHEN NOT MATCHED BY TARGET AND S.RozborID = @RozborID
                                            THEN INSERT( [ID], [RozborID], [Zeme], [Zvire], [Zmena], [Oteleni], [Obvod], [Pohlavi], [Prubeh], [TeleZeme], [TeleCislo], [Obojek], [Poznamka], [Chyba] )
                                            VALUES( S.[ID], S.[RozborID], S.[Zeme], S.[Zvire], S.[Zmena], S.[Oteleni], S.[Obvod], S.[Pohlavi], S.[Prubeh], S.[TeleZeme], S.[TeleCislo], S.[Obojek], S.[Poznamka], S.[Chyba] )
                                        WHEN MATCHED AND (S.Smazat IS NULL OR S.Smazat = 0)
                                            THEN UPDATE SET T.[Zeme] = S.[Zeme], T.[Zvire] = S.[Zvire], T.[Zmena] = S.[Zmena], T.[Oteleni] = S.[Oteleni], T.[Obvod] = S.[Obvod], T.[Pohlavi] = S.[Pohlavi], T.[Prubeh] = S.[Prubeh], T.[TeleZeme] = S.[TeleZeme], T.[TeleCislo] = S.[TeleCislo], T.[Obojek] = S.[Obojek], T.[Poznamka] = S.[Poznamka], T.[Chyba] = S.[Chyba]
                                        WHEN MATCHED AND (S.Smazat IS NOT NULL AND S.Smazat = 1)
	                                        THEN DELETE 
                                        OUTPUT 
                                        $action, 
                                        DELETED.ID, 
                                        INSERTED.ID 
                                        INTO @MergeOutput; 
                                        SELECT* FROM @MergeOutput; ", sqlConnection);

                // SqlClient adds the missing @ to a parameter name, so this binds @RozborID in
                // both the ON clause and the WHEN clause.
                sqlCommand2.Parameters.AddWithValue("RozborID", rozborId);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand2.CommandTimeout = 60;
                // Fill leaves an already open connection open, so the finally below still closes
                // it; the DECLARE and the MERGE with OUTPUT INTO return no rows, so the closing
                // SELECT is the one result set loaded into merge.
                var da = new SqlDataAdapter(sqlCommand2);
                var merge = new DataTable();
                da.Fill(merge);
                da.Dispose();

                // An insert fills only InsertedID, a delete only DeletedID and an update both; a
                // DBNull cell prints as an empty string, so inserts and updates contribute
                // InsertedID and deletes DeletedID. Example: one new row, one changed row and one
                // row with Smazat 1 give three GUID strings in result.
                foreach (DataRow row in merge.Rows) {                    
                    if (!string.IsNullOrWhiteSpace(row["InsertedID"].ToString())) {
                        result.Add(row["InsertedID"].ToString());
                    } else if (!string.IsNullOrWhiteSpace(row["DeletedID"].ToString())) {
                        result.Add(row["DeletedID"].ToString());
                    }
                }

            }
            catch (Exception ex) {
                logger.Error("SendHzop Merge ex", ex);
            }
            finally {
                sqlConnection.Close();
            }

            // Reaching here, result lists one ID per KK_HZOP row the MERGE acted on, or is empty
            // if the MERGE threw.
            return result;
        }

        //KK_Kufr
        public List<int> SendKufr(string technik, string heslo, int rozborId, List<KK_Kufr> data) {
            // Replaces the KK_Kufr rows of one rozbor with the rows sent and returns the Id of
            // each row whose INSERT affected one row. Unlike SendHzop and SendRP it writes
            // straight into KK_Kufr with no staging table or MERGE, and it reports failed
            // authorization or a general database error as null rather than as a list.
            List<int> result = new List<int>();        

            string userName = autorizace_v2(technik, heslo);
            // Same two-step authorization as SendHzop: the rozbor must belong to the Kod of this
            // login.
            if (string.IsNullOrEmpty(userName) || !autorizaceRozboru(userName, rozborId)) {
                logger.Warn("Neautorizovaný požadavek od:" + technik);
                return null;
            }

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                string sql = @"
                        INSERT INTO [dbo].[KK_Kufr]
                               ([RozborId]
                               ,[KufrCislo]
                               ,[RadekCislo]
                               ,[SloupecCislo]
                               ,[EAN]
                               ,[Obojek]
                               ,[CisloZvirete])
                         VALUES
                               (@RozborId
                               ,@KufrCislo
                               ,@RadekCislo
                               ,@SloupecCislo
                               ,@EAN
                               ,@Obojek
                               ,@CisloZvirete);";


                //Smaž staré data!!!
                if (data.Count() > 0) {
                    // This delete has no try of its own, so if it fails the outer catch returns
                    // null and no insert runs. With an empty list the delete is skipped and the
                    // existing KK_Kufr rows stay; a null list throws in Count() and also ends in
                    // null.
                    SqlCommand sqlCommand0 = new SqlCommand("DELETE FROM KK_Kufr WHERE [RozborId] = @RozborId;", sqlConnection);
                    sqlCommand0.Parameters.AddWithValue("@RozborId", rozborId);
                    sqlCommand0.ExecuteNonQuery();
                }

                // The delete and the inserts share no transaction: a row whose insert fails is
                // simply absent from KK_Kufr afterwards, and its Id is absent from the result,
                // which is how the two stay in step.
                foreach (KK_Kufr row in data) {
                    try {
                        SqlCommand sqlCommand1 = new SqlCommand(sql, sqlConnection);
                        // The rozborId argument is used for every row, so all inserted rows fall
                        // under the rozbor that was authorized and cleared above.
                        sqlCommand1.Parameters.AddWithValue("@RozborId", rozborId);
                        sqlCommand1.Parameters.AddWithValue("@KufrCislo", row.KufrCislo);
                        sqlCommand1.Parameters.AddWithValue("@RadekCislo", row.RadekCislo);
                        sqlCommand1.Parameters.AddWithValue("@SloupecCislo", row.SloupecCislo);

                        // EAN, Obojek and CisloZvirete treat an empty string like null and store
                        // SQL NULL, so blank text never reaches these columns.
                        if (row.EAN != null && row.EAN != "")
                            sqlCommand1.Parameters.AddWithValue("@EAN", row.EAN);
                        else
                            sqlCommand1.Parameters.AddWithValue("@EAN", DBNull.Value);

                        if (row.Obojek != null && row.Obojek != "")
                            sqlCommand1.Parameters.AddWithValue("@Obojek", row.Obojek);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Obojek", DBNull.Value);

                        if (row.CisloZvirete != null && row.CisloZvirete != "")
                            sqlCommand1.Parameters.AddWithValue("@CisloZvirete", row.CisloZvirete);
                        else
                            sqlCommand1.Parameters.AddWithValue("@CisloZvirete", DBNull.Value);

                        if (sqlCommand1.ExecuteNonQuery() == 1) {
                            // row.Id is not inserted into KK_Kufr; it is only echoed back in
                            // result to mark which sent rows were stored.
                            result.Add(row.Id);
                        }

                    }
                    catch (Exception ex) {
                        logger.Error("Send Kufr sqlInsert ex", ex);
                        continue;
                    }
                }

                // Returned inside the try; the finally still closes the connection after this
                // value is taken.
                return result;
            }
            catch (Exception ex) {
                logger.Error("SendHzop ex", ex);
                // null here means the operation as a whole failed, while an empty list means no
                // row was inserted, which includes the case of an empty upload.
                return null;
            }
            finally {
                sqlConnection.Close();
            }
        }

        //KK_RozborLine
        public List<int> SendRP(string technik, string heslo, int rozborId, List<KK_RozborLine> data) {
            // Uploads the KK_RozborLine rows of one rozbor through the KK_RozborLine_Send staging
            // table and a MERGE keyed on RozborID and Cislo, and returns the idPDA of each row
            // whose staging insert succeeded. A list holding only -1 reports failed authorization,
            // an empty upload or a failed staging delete; an empty list reports that the MERGE
            // threw. The MERGE's row count is only compared with the result in the log and does
            // not change what is returned.
            List<int> result = new List<int>();        

            string userName = autorizace_v2(technik, heslo);
            // Same authorization as SendHzop and SendKufr; this log line includes the rozbor id as
            // well.
            if (string.IsNullOrEmpty(userName) || !autorizaceRozboru(userName, rozborId)) {
                logger.Warn("Neautorizovaný požadavek od:" + userName + ",rozbor:" + rozborId);
                // -1 serves as the failure marker here, in place of an idPDA.
                result.Add(-1);
                return result;                
            }

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            // Column list of the staging table; TechnikKod records which Kod uploaded the row, and
            // idPDA is staged but not read by the MERGE below.
            String sql = @"INSERT INTO [dbo].[KK_RozborLine_Send]( [RozborID], idPDA, [Zmena], [Dny], [Zeme], [Cislo], [Mleko1], [Mleko2], [Mleko], [VzorekCislo], [VzorekEAN], [KodZmeny], [Status], [TypVzorku], [Obojek], [Mocovina], [SB], [ZakladniRozbor], [Mleko0], [Poznamka], [TechnikKod] )
                                       VALUES( @RozborID, @idPDA, @Zmena, @Dny, @Zeme, @Cislo, @Mleko1, @Mleko2, @Mleko, @VzorekCislo, @VzorekEAN, @KodZmeny, @Status, @TypVzorku, @Obojek, @Mocovina, @SB, @ZakladniRozbor, @Mleko0, @Poznamka, @TechnikKod );";

            try {
                sqlConnection.Open();

                //Smaž staré data!!! 
                if (data.Count() > 0) {
                    try {
                        // Only the staging rows of this rozbor are cleared; the MERGE later
                        // filters on the same id.
                        SqlCommand sqlCommand0 = new SqlCommand("DELETE FROM [KK_RozborLine_Send] WHERE [RozborID] = @RozborID;", sqlConnection);
                        sqlCommand0.Parameters.AddWithValue("RozborID", rozborId);
                        sqlCommand0.ExecuteNonQuery();

                    } catch (Exception ex) {
                        logger.Warn("Nebyla smazana stara data KK_RozborLine_Send! rozborId:" + rozborId + ",technik:" + userName + ",ex:" + ex.ToString());
                        // A failed delete ends the call with [-1] and no inserts, so old and new
                        // staging rows of this rozbor are not mixed; Close is explicit because
                        // this try has no finally.
                        result.Add(-1);
                        sqlConnection.Close();
                        return result;
                    }
                } else {
                    // Unlike SendHzop, an empty upload ends the call before the MERGE, so leftover
                    // staging rows are not applied again.
                    logger.Warn("Nebyla odeslana zadna data -> data.Count() = 0! rozborId:" + rozborId + ",technik:" + userName);
                    result.Add(-1);
                    sqlConnection.Close();
                    return result;                    
                }

                //VLOžit nová data
                foreach (KK_RozborLine row in data) {
                    // Per-row try as in SendHzop: a failing row is logged and skipped, and its
                    // idPDA is absent from result.
                    try {
                        SqlCommand sqlCommand1 = new SqlCommand(sql, sqlConnection);
                        // RozborID comes from the row, so only rows carrying the same id as
                        // rozborId reach the MERGE, while the idPDA of any successfully staged row
                        // is still returned.
                        sqlCommand1.Parameters.AddWithValue("@RozborID", row.RozborID);
                        sqlCommand1.Parameters.AddWithValue("@idPDA", row.idPDA);
                        
                        if (row.Zmena != null)
                            sqlCommand1.Parameters.AddWithValue("@Zmena", row.Zmena);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Zmena", DBNull.Value);

                        sqlCommand1.Parameters.AddWithValue("@Dny", row.Dny);

                        if (row.Zeme != null)
                            sqlCommand1.Parameters.AddWithValue("@Zeme", row.Zeme);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Zeme", DBNull.Value);

                        if (row.Cislo != null)
                            sqlCommand1.Parameters.AddWithValue("@Cislo", row.Cislo);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Cislo", DBNull.Value);

                        sqlCommand1.Parameters.AddWithValue("@Mleko0", row.Mleko0);
                        sqlCommand1.Parameters.AddWithValue("@Mleko1", row.Mleko1);
                        sqlCommand1.Parameters.AddWithValue("@Mleko2", row.Mleko2);
                        sqlCommand1.Parameters.AddWithValue("@Mleko", row.Mleko);
                        sqlCommand1.Parameters.AddWithValue("@VzorekCislo", row.VzorekCislo);
                        sqlCommand1.Parameters.AddWithValue("@VzorekEAN", row.VzorekEAN);

                        if (row.KodZmeny != null)
                            sqlCommand1.Parameters.AddWithValue("@KodZmeny", row.KodZmeny);
                        else
                            sqlCommand1.Parameters.AddWithValue("@KodZmeny", DBNull.Value);

                        if (row.Status != null)
                            sqlCommand1.Parameters.AddWithValue("@Status", row.Status);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Status", DBNull.Value);

                        if (row.TypVzorku != null)
                            sqlCommand1.Parameters.AddWithValue("@TypVzorku", row.TypVzorku);
                        else
                            sqlCommand1.Parameters.AddWithValue("@TypVzorku", DBNull.Value);

                        if (row.Obojek != null)
                            sqlCommand1.Parameters.AddWithValue("@Obojek", row.Obojek);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Obojek", DBNull.Value);

                        if (row.Poznamka != null)
                            sqlCommand1.Parameters.AddWithValue("@Poznamka", row.Poznamka);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Poznamka", DBNull.Value);

                        if (row.Mocovina != null)
                            sqlCommand1.Parameters.AddWithValue("@Mocovina", row.Mocovina);
                        else
                            sqlCommand1.Parameters.AddWithValue("@Mocovina", DBNull.Value);

                        if (row.SB != null)
                            sqlCommand1.Parameters.AddWithValue("@SB", row.SB);
                        else
                            sqlCommand1.Parameters.AddWithValue("@SB", DBNull.Value);

                        if (row.ZakladniRozbor != null)
                            sqlCommand1.Parameters.AddWithValue("@ZakladniRozbor", row.ZakladniRozbor);
                        else
                            sqlCommand1.Parameters.AddWithValue("@ZakladniRozbor", DBNull.Value);

                        // TechnikKod is the Kod from autorizace_v2, not the login name.
                        sqlCommand1.Parameters.AddWithValue("@TechnikKod", userName);

                        // Only a one-row insert counts as success, so result holds exactly the
                        // idPDA values that were staged.
                        if(sqlCommand1.ExecuteNonQuery() == 1)
                        {
                            result.Add(row.idPDA);
                        }

                    }
                    catch (Exception ex) {
                        logger.Error("Send RP sqlInsert ex", ex);
                        continue;
                    }
                }

            }
            catch (Exception ex) {
                // Errors outside the per-row catches are logged and control falls through to the
                // MERGE, keeping the idPDA list collected so far.
                logger.Error("Send RP ex", ex);
            }

            //MERGE
            try {

                // The MERGE pairs staging and KK_RozborLine rows on RozborID plus Cislo. Unmatched
                // staged rows of this rozbor are inserted; matched rows get every column except
                // the key updated. There is no delete branch, so lines missing from the upload
                // stay in KK_RozborLine, and because NULL = NULL is not true, a staged row with a
                // NULL Cislo is always inserted as a new line. If two staged rows share a Cislo
                // that already exists in the target, SQL Server rejects the MERGE for updating one
                // row twice.
                String merge = @" DECLARE @MergeOutput TABLE 
                        ( 
                        ActionType NVARCHAR(10), 
                        DeletedID int, 
                        InsertedID int 
                        ); 
                        MERGE KK_RozborLine AS T 
                        USING KK_RozborLine_Send AS S 
                        ON  (T.[RozborID] = S.RozborID AND T.[Cislo] = S.[Cislo] AND S.RozborID = @RozborID) 
                        WHEN NOT MATCHED BY TARGET AND S.RozborID = @RozborID
                            THEN INSERT([RozborID] ,[Zmena] ,[Dny] ,[Zeme] ,[Cislo] ,[Mleko0] ,[Mleko1] ,[Mleko2] ,[Mleko] ,[VzorekCislo] ,[VzorekEAN] ,[KodZmeny] ,[Status] ,[TypVzorku] ,[Obojek] ,[Mocovina] ,[SB] ,ZakladniRozbor ,Poznamka)  
                            VALUES (S.RozborID ,S.Zmena ,S.Dny ,S.Zeme ,S.Cislo ,S.Mleko0 ,S.Mleko1 ,S.Mleko2 ,S.Mleko ,S.VzorekCislo ,S.VzorekEAN ,S.KodZmeny ,S.Status ,S.TypVzorku ,S.Obojek ,S.Mocovina ,S.SB ,S.ZakladniRozbor ,S.Poznamka)
                        WHEN MATCHED 
                            THEN UPDATE SET T.[Zmena] = S.Zmena ,T.[Dny] = S.Dny ,T.[Zeme] = S.Zeme   ,T.[Mleko0] = S.Mleko0 ,T.[Mleko1] = S.Mleko1 ,T.[Mleko2] = S.Mleko2 ,T.[Mleko] = S.Mleko ,T.[VzorekCislo] = S.VzorekCislo ,T.[VzorekEAN] = S.VzorekEAN ,T.[KodZmeny] = S.KodZmeny ,T.[Status] = S.Status ,T.[TypVzorku] = S.TypVzorku ,T.[Obojek] = S.Obojek ,T.[Mocovina] = S.Mocovina ,T.[SB] = S.SB ,T.[ZakladniRozbor] = S.ZakladniRozbor ,T.[Poznamka] = S.Poznamka 
                        OUTPUT 
                        $action, 
                        DELETED.ID, 
                        INSERTED.ID 
                        INTO @MergeOutput; 
                        SELECT* FROM @MergeOutput; ";

                //naplní tmp tabulku ID a action z operace Merge a vrací data pro kontrolu
                SqlCommand sqlCommand2 = new SqlCommand(merge, sqlConnection);                
                // Binds @RozborID in the ON clause and the WHEN NOT MATCHED clause.
                sqlCommand2.Parameters.AddWithValue("RozborID", rozborId);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand2.CommandTimeout = 60;
                var da = new SqlDataAdapter(sqlCommand2);
                var merge_result = new DataTable();
                // Fill loads the closing SELECT of @MergeOutput, one row per insert or update the
                // MERGE performed.
                da.Fill(merge_result);
                da.Dispose();

                // The comparison is only logged: for example five rows sent, four staged and four
                // merged logs OK, while a staged row with a different RozborID is counted in
                // result but not merged and logs an error; in both cases result is returned
                // unchanged.
                if(merge_result.Rows.Count != result.Count) {
                    logger.Error("SendRP Merge chyba RP:" + rozborId + ",result.Count=" + result.Count + ",merge.count=" + merge_result.Rows.Count);
                } else {
                    logger.Info("SendRP Merge RP:" + rozborId + ",result.Count=" + result.Count + "OK");
                }
            }
            catch (Exception ex) {
                logger.Error("SendRP Merge ex", ex);
                // A failed MERGE returns an empty list, not the idPDA list, even if the staging
                // inserts succeeded; those staged rows remain until the next non-empty upload for
                // the rozbor clears them.
                return new List<int>();
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the KK_HZOP rows of every rozbor assigned to the login's technik, leaving out
        /// rozbory whose Stav is 4 or 7.
        /// </summary>
        public List<KK_HZOP> ReceiveHZOP(string cisloUzivatele, string hesloUzivatele) {
            List<KK_HZOP> result = new List<KK_HZOP>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    // A wrong login returns the empty list, which looks the same to the caller as
                    // a user with no rows.
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                // The LEFT JOINs act as inner joins here because the WHERE tests
                // KK_Technik.UserName and KK_Rozbory.Stav: rows whose rozbor or technik is
                // missing, or whose Stav is NULL, are dropped since those comparisons are not true
                // for NULL.
                SqlCommand sqlCommand1 = new SqlCommand(
                   "SELECT KK_HZOP.[ID] " +
                      ",KK_HZOP.[RozborID] " +
                      ",KK_HZOP.[Zeme] " +
                      ",KK_HZOP.[Zvire] " +
                      ",KK_HZOP.[Zmena] " +
                      ",KK_HZOP.[Oteleni] " +
                      ",KK_HZOP.[Obvod] " +
                      ",KK_HZOP.[Pohlavi] " +
                      ",KK_HZOP.[Prubeh] " +
                      ",KK_HZOP.[TeleZeme] " +
                      ",KK_HZOP.[TeleCislo] " +
                      ",KK_HZOP.[Obojek] " +
                      ",KK_HZOP.[Poznamka] " +
                  "FROM [KK_HZOP] " +
                  "LEFT JOIN KK_Rozbory " +
                  "ON KK_Rozbory.ID = KK_HZOP.RozborID " +
                  "LEFT JOIN KK_Technik " +
                  "ON [KK_Rozbory].[TechnikKod] = KK_Technik.Kod " +
                  "WHERE KK_Technik.UserName = @UserName AND " +
                  "KK_Rozbory.Stav != 4 AND KK_Rozbory.Stav != 7;"
                  , sqlConnection);

                // The filter compares the login name in cisloUzivatele with KK_Technik.UserName,
                // not a Kod.
                sqlCommand1.Parameters.AddWithValue("@UserName", cisloUzivatele);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    // A reader failure or a parse failure in any row stops the loop; the inner
                    // catch logs it and the rows read before the failing one are still returned.
                    sqlDataReader = sqlCommand1.ExecuteReader();

                    while (sqlDataReader.Read()) {
                        KK_HZOP row = new KK_HZOP();                        
                        // ID is converted with ToString, so a uniqueidentifier arrives in its
                        // string form, the same form SendHzop returns.
                        row.ID = sqlDataReader["ID"].ToString();
                        row.RozborID = int.Parse( sqlDataReader["RozborID"].ToString());
                        // Nullable text columns come back as empty strings, because DBNull prints
                        // as an empty string; the client never receives null for these fields.
                        row.Zeme = sqlDataReader["Zeme"].ToString();
                        row.Zvire = sqlDataReader["Zvire"].ToString();
                        row.Obojek = sqlDataReader["Obojek"].ToString();
                        row.Zmena = sqlDataReader["Zmena"].ToString();
                        row.Oteleni = sqlDataReader["Oteleni"].ToString();
                        row.Obvod = sqlDataReader["Obvod"].ToString();
                        row.Pohlavi = sqlDataReader["Pohlavi"].ToString();
                        row.Prubeh = sqlDataReader["Prubeh"].ToString();
                        row.TeleZeme = sqlDataReader["TeleZeme"].ToString();
                        row.TeleCislo = sqlDataReader["TeleCislo"].ToString();
                        row.Poznamka = sqlDataReader["Poznamka"].ToString();
                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    logger.Error("ReceiveHZOP", ex);
                }
                finally {
                    // The reader is null only when ExecuteReader itself threw; otherwise it is
                    // closed here before the outer finally closes the connection.
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }            
            catch (Exception exc) {
                logger.Error("ReceiveHZOP root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the KK_HZOP rows of one rozbor, selected by RozborID alone, so the Stav filter
        /// of ReceiveHZOP does not apply; the row mapping is the same as there.
        /// </summary>
        public List<KK_HZOP> ReceiveHZOP_ID(string cisloUzivatele, string hesloUzivatele, int rozborId) {
            List<KK_HZOP> result = new List<KK_HZOP>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                SqlCommand sqlCommand1 = new SqlCommand(
                   "SELECT KK_HZOP.[ID] " +
                      ",KK_HZOP.[RozborID] " +
                      ",KK_HZOP.[Zeme] " +
                      ",KK_HZOP.[Zvire] " +
                      ",KK_HZOP.[Zmena] " +
                      ",KK_HZOP.[Oteleni] " +
                      ",KK_HZOP.[Obvod] " +
                      ",KK_HZOP.[Pohlavi] " +
                      ",KK_HZOP.[Prubeh] " +
                      ",KK_HZOP.[TeleZeme] " +
                      ",KK_HZOP.[TeleCislo] " +
                      ",KK_HZOP.[Obojek] " +
                      ",KK_HZOP.[Poznamka] " +
                  "FROM [KK_HZOP] "  +
                  "WHERE " +
                  "KK_HZOP.RozborID = @RozborID;"
                  , sqlConnection);

                sqlCommand1.Parameters.AddWithValue("@RozborID", rozborId);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    sqlDataReader = sqlCommand1.ExecuteReader();

                    while (sqlDataReader.Read()) {
                        KK_HZOP row = new KK_HZOP();
                        row.ID = sqlDataReader["ID"].ToString();
                        row.RozborID = int.Parse(sqlDataReader["RozborID"].ToString());
                        row.Zeme = sqlDataReader["Zeme"].ToString();
                        row.Zvire = sqlDataReader["Zvire"].ToString();
                        row.Obojek = sqlDataReader["Obojek"].ToString();
                        row.Zmena = sqlDataReader["Zmena"].ToString();
                        row.Oteleni = sqlDataReader["Oteleni"].ToString();
                        row.Obvod = sqlDataReader["Obvod"].ToString();
                        row.Pohlavi = sqlDataReader["Pohlavi"].ToString();
                        row.Prubeh = sqlDataReader["Prubeh"].ToString();
                        row.TeleZeme = sqlDataReader["TeleZeme"].ToString();
                        row.TeleCislo = sqlDataReader["TeleCislo"].ToString();
                        row.Poznamka = sqlDataReader["Poznamka"].ToString();
                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    logger.Error("ReceiveHZOP", ex);
                }
                finally {
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }
            catch (Exception exc) {
                logger.Error("ReceiveHZOP root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the rozbory assigned to the login's technik, with Stav 4 and 7 left out, each
        /// joined with its KK_Staje details and the KK_Stav text, and with dates turned into
        /// "yyyy.MM.dd HH:mm:ss" strings.
        /// </summary>
        public List<KK_Rozbory> ReceiveRozbory(string cisloUzivatele, string hesloUzivatele) {
            List<KK_Rozbory> result = new List<KK_Rozbory>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                // COALESCE supplies the values the client gets in place of NULL: 'N' for SB,
                // Mocovina and ZakladniRozbor, 0 for k305 and SvozMisto, '' for Lab. PocetDojeni
                // defaults to 2 and a stored 5 is sent as 3, so NULL gives 2, 3 gives 3, 4 gives 4
                // and 5 gives 3. Stav returned is the text from KK_Stav, not the number tested in
                // the WHERE.
                SqlCommand sqlCommand1 = new SqlCommand(
                    "SELECT [KK_Rozbory].[ID] " +
                    ",[KK_Rozbory].[StajCislo] AS Staj " +
                    ",[KK_Rozbory].[DatumKontroly] " +
                    ",[KK_Rozbory].[DatumOdeslani] " +
                    ",[KK_Rozbory].[DatumNadoju] " +
                    ",[KK_Stav].[Stav] " +
                    ",[KK_Rozbory].[Doba] " +
                    ",[KK_Rozbory].[Interval] " +
                    ",[KK_Rozbory].[TechnikKod] " +
                    ",KK_Staje.Nazev AS StajNazev " +
                    ",KK_Staje.ChovatelNazev " +
                    ",KK_Staje.ChovatelKod AS Chovatel " +
                    ",COALESCE(KK_Rozbory.SB,'N') AS SB " +
                    ",COALESCE(KK_Rozbory.Mocovina,'N') AS Mocovina " +
                    ",COALESCE(KK_Rozbory.ZakladniRozbor,'N') AS ZakladniRozbor " +
                    ",KK_Staje.Zootechnik " +
                    ",KK_Staje.MetodaPlneni AS StupenKU " +
                    ",KK_Staje.Zootechnik AS [ZootechnikJmeno]"  +
		            ",KK_Technik.UserName AS [Operatorka]" +
                    ",COALESCE(KK_Staje.k305,0) AS k305 "+
                    ",CASE COALESCE(KK_Staje.PocetDojeni,2) WHEN 5 THEN 3 ELSE COALESCE(KK_Staje.PocetDojeni,2) END AS PocetDojeni "+
                    ",COALESCE([KK_Rozbory].[SvozMisto],0) AS SvozMisto "+
                    ",COALESCE(KK_Staje.Lab,'') AS Lab "+
                    "FROM [KK_Rozbory] "+
                    "LEFT JOIN KK_Staje "+
                    "ON [KK_Rozbory].StajCislo = KK_Staje.Cislo "+
                    "LEFT JOIN KK_Technik "+
                    "ON [KK_Rozbory].[TechnikKod] = KK_Technik.Kod "+
                    "LEFT JOIN KK_Stav ON [KK_Rozbory].Stav = KK_Stav.id "+
                    "WHERE KK_Technik.UserName = @UserName AND KK_Rozbory.Stav != 4 AND KK_Rozbory.Stav != 7;"
                    , sqlConnection);

                sqlCommand1.Parameters.AddWithValue("@UserName", cisloUzivatele);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    sqlDataReader = sqlCommand1.ExecuteReader();

                    while (sqlDataReader.Read()) {
                        KK_Rozbory row = new KK_Rozbory();
                        // ID, Doba and Interval go through int.Parse; a NULL in Doba or Interval
                        // prints as an empty string, int.Parse throws, and reading stops with the
                        // earlier rows returned.
                        row.ID = int.Parse( sqlDataReader["ID"].ToString());
                        row.Staj = sqlDataReader["Staj"].ToString();
                        // DatumKontroly is parsed without a NULL check, so it must be set. Its
                        // value is printed and parsed again in the current culture, then written
                        // with the fixed pattern the other date fields also use.
                        row.DatumKontroly = DateTime.Parse(sqlDataReader["DatumKontroly"].ToString()).ToString("yyyy.MM.dd HH:mm:ss");
                        // Optional dates come back as an empty string when NULL, unlike
                        // ReceiveNadoje and ReceiveIdentifikace, which use null.
                        if (sqlDataReader["DatumOdeslani"] == DBNull.Value) {
                            row.DatumOdeslani = "";
                        } else {
                            row.DatumOdeslani = DateTime.Parse(sqlDataReader["DatumOdeslani"].ToString()).ToString("yyyy.MM.dd HH:mm:ss");
                        }

                        if (sqlDataReader["DatumNadoju"] == DBNull.Value) {
                            row.DatumNadoju = "";
                        } else {
                            row.DatumNadoju = DateTime.Parse(sqlDataReader["DatumNadoju"].ToString()).ToString("yyyy.MM.dd HH:mm:ss");
                        }
                        row.Stav = sqlDataReader["Stav"].ToString();
                        row.Doba = int.Parse(sqlDataReader["Doba"].ToString());
                        row.Interval = int.Parse(sqlDataReader["Interval"].ToString());
                        row.TechnikKod = sqlDataReader["TechnikKod"].ToString();
                        row.StajNazev = sqlDataReader["StajNazev"].ToString();
                        row.ChovatelNazev = sqlDataReader["ChovatelNazev"].ToString();
                        row.Chovatel = sqlDataReader["Chovatel"].ToString();
                        row.SB = sqlDataReader["SB"].ToString();
                        row.Mocovina = sqlDataReader["Mocovina"].ToString();
                        row.ZakladniRozbor = sqlDataReader["ZakladniRozbor"].ToString();
                        row.Zootechnik = sqlDataReader["Zootechnik"].ToString();
                        row.StupenKU = sqlDataReader["StupenKU"].ToString();
                        row.ZootechnikJmeno = sqlDataReader["ZootechnikJmeno"].ToString();
                        row.Operatorka = sqlDataReader["Operatorka"].ToString();
                        // k305, PocetDojeni and SvozMisto never arrive as NULL because of the
                        // COALESCE defaults, so these parses only fail on non-integer text.
                        row.k305 = int.Parse(sqlDataReader["k305"].ToString());
                        row.PocetDojeni = int.Parse(sqlDataReader["PocetDojeni"].ToString());
                        row.SvozMisto = int.Parse(sqlDataReader["SvozMisto"].ToString());
                        row.Lab = sqlDataReader["Lab"].ToString();
                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    logger.Error("ReceiveRozbory", ex);
                }
                finally {
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }
            catch (Exception exc) {
                logger.Error("ReceiveRozbory root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the KK_RozborLine rows of the login's rozbory, with the same user and Stav
        /// filter as ReceiveHZOP, and with milk amounts rounded to one decimal.
        /// </summary>
        public List<KK_RozborLine> ReceiveRozborLines(string cisloUzivatele, string hesloUzivatele) {
            List<KK_RozborLine> result = new List<KK_RozborLine>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                // Most nullable columns are coalesced to 0 or '' in SQL so the parsing below gets
                // text; Zmena, Zeme, Status, Mocovina, SB and ZakladniRozbor are not, and their
                // NULLs become empty strings in C#. Dny has no default either, so a NULL there
                // makes int.Parse throw and ends the read.
                SqlCommand sqlCommand1 = new SqlCommand(
                    "SELECT KK_RozborLine.[ID] " +
                        ",KK_RozborLine.[RozborID] " +
                        ",KK_RozborLine.[Zmena] " +
                        ",KK_RozborLine.[Dny] " +
                        ",KK_RozborLine.[Zeme] " +
                        ",COALESCE(KK_RozborLine.[Cislo],'') AS [Cislo] " +
                        ",COALESCE(KK_RozborLine.[Mleko0],0) AS [Mleko0] " +
                        ",COALESCE(KK_RozborLine.[Mleko1],0) AS [Mleko1] " +
                        ",COALESCE(KK_RozborLine.[Mleko2],0) AS [Mleko2] " +
                        ",COALESCE(KK_RozborLine.[Mleko],0) AS Mleko " +
                        ", COALESCE(KK_RozborLine.[VzorekCislo], 0) AS[VzorekCislo] " +
                        ",COALESCE(KK_RozborLine.[VzorekEAN],'') AS [VzorekEAN] " +
                        ",COALESCE(KK_RozborLine.[KodZmeny],'') AS [KodZmeny] " +
                        ",KK_RozborLine.[Status] " +
                        ",COALESCE(KK_RozborLine.[TypVzorku],'') AS [TypVzorku] " +
                        ",COALESCE(KK_RozborLine.[Obojek],'') AS [Obojek] " +
                        ",KK_RozborLine.[Mocovina] " +
                        ",KK_RozborLine.[SB] " +
                        ",KK_RozborLine.[ZakladniRozbor] " +
                        ",COALESCE(KK_RozborLine.[MlekoPredesle],0) AS MlekoPredesle " +
                       "FROM [KK_RozborLine] " +
                       "LEFT JOIN KK_Rozbory " +
                       "ON KK_Rozbory.ID = KK_RozborLine.RozborID " +
                       "LEFT JOIN KK_Technik " +
                       "ON [KK_Rozbory].[TechnikKod] = KK_Technik.Kod " +
                       "WHERE KK_Technik.UserName =@UserName AND " +
                       "Stav != 4 AND KK_Rozbory.Stav != 7; "
                    , sqlConnection);

                sqlCommand1.Parameters.AddWithValue("@UserName", cisloUzivatele);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    sqlDataReader = sqlCommand1.ExecuteReader();

                    while (sqlDataReader.Read()) {
                        KK_RozborLine row = new KK_RozborLine();
                        row.ID = int.Parse(sqlDataReader["ID"].ToString());
                        row.RozborID = int.Parse(sqlDataReader["RozborID"].ToString());
                        row.Zmena = sqlDataReader["Zmena"].ToString();
                        row.Dny = int.Parse(sqlDataReader["Dny"].ToString());
                        row.Zeme = sqlDataReader["Zeme"].ToString();
                        row.Cislo = sqlDataReader["Cislo"].ToString();
                        // Math.Round on a decimal uses banker's rounding by default: 12.34 becomes
                        // 12.3, 12.35 becomes 12.4 and 12.25 becomes 12.2.
                        row.Mleko0 = Math.Round(decimal.Parse(sqlDataReader["Mleko0"].ToString()), 1);
                        row.Mleko1 = Math.Round(decimal.Parse(sqlDataReader["Mleko1"].ToString()), 1);
                        row.Mleko2 = Math.Round(decimal.Parse(sqlDataReader["Mleko2"].ToString()), 1);
                        row.Mleko = Math.Round(decimal.Parse(sqlDataReader["Mleko"].ToString()), 1);
                        row.VzorekCislo = int.Parse(sqlDataReader["VzorekCislo"].ToString());
                        row.VzorekEAN = long.Parse(sqlDataReader["VzorekEAN"].ToString());
                        row.KodZmeny = sqlDataReader["KodZmeny"].ToString();
                        row.Status = sqlDataReader["Status"].ToString();
                        row.TypVzorku = sqlDataReader["TypVzorku"].ToString();
                        row.Obojek = sqlDataReader["Obojek"].ToString();
                        row.Mocovina = sqlDataReader["Mocovina"].ToString();
                        row.SB = sqlDataReader["SB"].ToString();
                        row.ZakladniRozbor = sqlDataReader["ZakladniRozbor"].ToString();
                        row.MlekoPredesle = Math.Round(decimal.Parse(sqlDataReader["MlekoPredesle"].ToString()), 1);
                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    // As in the other readers, the rows read before the failing one are still
                    // returned after this log entry.
                    logger.Error("ReceiveRozborLines", ex);
                }
                finally {
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }
            catch (Exception exc) {
                logger.Error("ReceiveRozborLines root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the active KK_SvoznaMista rows whose Stredisko matches the login's Stredisko in
        /// KK_Technik, plus those whose Stredisko is '99'.
        /// </summary>
        public List<KK_SvoznaMista> ReceiveSvoznaMista(string cisloUzivatele, string hesloUzivatele) {
            List<KK_SvoznaMista> result = new List<KK_SvoznaMista>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                // The subquery must yield at most one value: if several KK_Technik rows share the
                // UserName, SQL Server raises an error, the inner catch logs it and an empty list
                // is returned. If the user's Stredisko is NULL, the comparison is not true and
                // only the '99' rows match.
                SqlCommand sqlCommand1 = new SqlCommand(@"SELECT [Id]
                                                            ,[Misto]
                                                            ,[Linka] 
                                                            ,[Majitel] 
                                                            ,[Poznamka] 
                                                            ,COALESCE([Aktivni],0) AS Aktivni
                                                            FROM [KK_SvoznaMista] 
                                                            where Aktivni = 1 AND (Stredisko = (SELECT [Stredisko] FROM [KK_Technik] WHERE UserName = @UserName) OR (Stredisko = '99'))"
                                                        , sqlConnection);

                sqlCommand1.Parameters.AddWithValue("@UserName", cisloUzivatele);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    sqlDataReader = sqlCommand1.ExecuteReader();

                    while (sqlDataReader.Read()) {
                        KK_SvoznaMista row = new KK_SvoznaMista();
                        row.Id = int.Parse(sqlDataReader["Id"].ToString());
                        row.Misto = sqlDataReader["Misto"].ToString();
                        row.Linka = sqlDataReader["Linka"].ToString();
                        row.Majitel = sqlDataReader["Majitel"].ToString();
                        row.Poznamka = sqlDataReader["Poznamka"].ToString();
                        row.Aktivni = sqlDataReader["Aktivni"].ToString();
                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    logger.Error("ReceiveSvoznaMista", ex);
                }
                finally {
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }
            catch (Exception exc) {
                logger.Error("ReceiveSvoznaMista root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the KK_Nadoje records of the rozbor's stable that fall within the day after
        /// DatumKontroly, ordered by time, each tagged with the rozbor's Doba and with a slot
        /// number NadojDenniDoba derived from the time offset and the stable's PocetDojeni.
        /// </summary>
        public List<KK_Nadoje> ReceiveNadoje(string cisloUzivatele, string hesloUzivatele, int rozborID) {
            List<KK_Nadoje> result = new List<KK_Nadoje>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                //select nadoje pro rozbor + identifikace 24h + prumer podle strategie metody
                SqlCommand sqlCommand1 = new SqlCommand(@"SELECT  
                     KK_Nadoje.[Datum]  
                     ,KK_Nadoje.[Cislo]  
                     ,KK_Nadoje.[Mleko]  
                     ,KK_Nadoje.[identifikace]  
                     ,KK_Nadoje.[Oteleni]  
                     ,KK_Nadoje.[Dny]  
                     ,[KK_Rozbory].[Doba] AS RozborDoba  
                     ,(SELECT ROUND(xxx.MlekoPrumer,1)
	                    FROM 
	                    (
	                    SELECT AVG(xx.MlekoDen) as MlekoPrumer,STDEV(xx.MlekoDen) as MlekoStdev
	                    FROM
	                    (
	                    SELECT SUM(Mleko) AS MlekoDen,CAST(Datum AS Date) AS Den
	                    FROM KK_Nadoje
	                    INNER JOIN(
	                    Select top 10 Cislo, CAST(Datum AS Date) as Den 
	                    from KK_Nadoje AS KK_NadojePrumer WITH (NOLOCK)
	                    where mleko<>0 and Datum>dateadd(day,-6,[KK_Rozbory].[DatumKontroly]) AND CAST(KK_NadojePrumer.Datum AS Date) <> CAST([KK_Rozbory].[DatumKontroly] AS Date)
	                    and KK_NadojePrumer.Cislo = KK_Nadoje.[Cislo] 
	                    GROUP BY Cislo, CAST(Datum AS Date) 
	                    HAVING COUNT(CAST(Datum AS Date) )=2 
	                    order by CAST(Datum AS Date)  desc 
	                    ) as x 
	                    ON KK_Nadoje.Cislo = x.Cislo AND CAST(KK_Nadoje.Datum AS Date) = x.Den AND Datum>dateadd(day,-6,[KK_Rozbory].[DatumKontroly]) 
	                    GROUP BY CAST(Datum AS Date) 
	                    ) xx 
	                    ) xxx 
	                    WHERE xxx.MlekoStdev IS NOT NULL 
	                    ) AS NadojPrumer                   
                       ,CASE COALESCE(KK_Staje.PocetDojeni, 2) WHEN 3 
                                                               THEN 
 																				                    case when KK_Nadoje.Datum between [KK_Rozbory].[DatumKontroly] and DATEADD(HOUR,8,[KK_Rozbory].[DatumKontroly])	--'0:00:00.001' až '08:00:00.000'                 
                                                                           then '3' 
																				                    else 
																				                    case when KK_Nadoje.Datum between DATEADD(HOUR,8,[KK_Rozbory].[DatumKontroly]) and DATEADD(HOUR,16,[KK_Rozbory].[DatumKontroly]) then '2' else '1' end		--'08:00:00.001' and '16:00:00.000'
                                                                           end 
                                                               ELSE 
																				                    case when KK_Nadoje.Datum between [KK_Rozbory].[DatumKontroly] and DATEADD(HOUR,12,[KK_Rozbory].[DatumKontroly]) then '2' else '1' end		--'0:00:00.001' and '12:00:00.000'
                                                               END AS NadojDenniDoba                 
                     FROM [KK_Rozbory]  WITH(NOLOCK)                  
                     LEFT JOIN KK_Staje 
                     ON [KK_Rozbory].StajCislo = KK_Staje.Cislo                 
                     INNER JOIN KK_Nadoje                   
                     ON [KK_Rozbory].[StajCislo] = KK_Nadoje.[Staj]  
                     AND (KK_Nadoje.Datum > [KK_Rozbory].[DatumKontroly] AND KK_Nadoje.Datum <  DATEADD(DAY,1,[KK_Rozbory].[DatumKontroly]))                    
                    WHERE [KK_Rozbory].ID  = @RozborID  ORDER BY KK_Nadoje.Datum; "
                    , sqlConnection);

                // The query above keeps KK_Nadoje rows of the same Staj whose Datum lies strictly
                // between DatumKontroly and one day later. With PocetDojeni 3, offsets up to 8
                // hours give '3', up to 16 hours '2', later '1'; otherwise up to 12 hours gives
                // '2' and later '1'. BETWEEN is inclusive and the first branch wins, so a record
                // exactly 8 hours in gets '3'. PocetDojeni defaults to 2 and a stored 5 is not
                // mapped to 3 here, so it takes the two-slot branch.
                sqlCommand1.Parameters.AddWithValue("@RozborID", rozborID);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    sqlDataReader = sqlCommand1.ExecuteReader();
                    // The INNER JOIN drives the result, so an unknown rozborID or a rozbor with no
                    // records in that window yields an empty list.
                    while (sqlDataReader.Read()) {
                        KK_Nadoje row = new KK_Nadoje();
                        // Datum is rewritten into the shared "yyyy.MM.dd HH:mm:ss" text; Mleko
                        // below is rounded to one decimal with banker's rounding.
                        row.Datum = DateTime.Parse(sqlDataReader["Datum"].ToString()).ToString("yyyy.MM.dd HH:mm:ss");
                        row.Cislo = sqlDataReader["Cislo"].ToString();
                        row.Mleko = Math.Round(decimal.Parse(sqlDataReader["Mleko"].ToString()), 1);
                        row.identifikace = sqlDataReader["identifikace"].ToString();
                        // Oteleni and Dny use null for NULL, so the client sees a missing value
                        // rather than an empty string.
                        if (sqlDataReader["Oteleni"] == DBNull.Value) {
                            row.Oteleni = null;
                        } else {
                            row.Oteleni = DateTime.Parse(sqlDataReader["Oteleni"].ToString()).ToString("yyyy.MM.dd HH:mm:ss");
                        }

                        if (sqlDataReader["Dny"] == DBNull.Value) {
                            row.Dny = null;
                        } else {
                            row.Dny = int.Parse(sqlDataReader["Dny"].ToString());
                        }
                        // RozborDoba repeats the rozbor's Doba on every record; a NULL Doba makes
                        // int.Parse throw and the list stops at that point.
                        row.RozborDoba = int.Parse(sqlDataReader["RozborDoba"].ToString());
                        // The CASE always yields '1', '2' or '3', and Datum cannot be NULL after
                        // the join condition, so this parse does not fail.
                        row.NadojDoba = int.Parse(sqlDataReader["NadojDenniDoba"].ToString());
                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    logger.Error("ReceiveNadoje", ex);
                }
                finally {
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }
            catch (Exception exc) {
                logger.Error("ReceiveNadoje root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns every KK_Identifikace row of the stable recorded on the given rozbor; for an
        /// unknown rozborID the subquery is NULL, Staj = NULL is never true, and the list is empty.
        /// </summary>
        public List<KK_Identifikace> ReceiveIdentifikace(string cisloUzivatele, string hesloUzivatele, int rozborID) {
            List<KK_Identifikace> result = new List<KK_Identifikace>();

            SqlConnection sqlConnection = new SqlConnection(connectionString);
            try {
                sqlConnection.Open();

                //autorizace                 
                if (!autorizaceUzivatele(cisloUzivatele, hesloUzivatele)) {
                    logger.Warn("Neautorizovaný požadavek od:" + cisloUzivatele);
                    return result;
                }

                //KK_Identifikace.Staj -> staj.Cislo = ROZBOR.StajCislo  WHERE ROZBOR.ID  = @RozborID)

                SqlCommand sqlCommand1 = new SqlCommand(@"SELECT * FROM KK_Identifikace  WITH (NOLOCK)  WHERE Staj  = (SELECT TOP 1 StajCislo FROM KK_Rozbory WITH (NOLOCK) WHERE ID = @RozborID);", sqlConnection);
                // SELECT * means the mapping below relies on the table having ID, Cislo,
                // Identifikace, Staj and Datum columns; a missing one throws
                // IndexOutOfRangeException on the first row and the list stays empty.
                sqlCommand1.Parameters.AddWithValue("@RozborID", rozborID);

                //////commandTimeout prodlužuje čekání na odpověď Querry
                sqlCommand1.CommandTimeout = 60;
                SqlDataReader sqlDataReader = null;
                try {
                    sqlDataReader = sqlCommand1.ExecuteReader();

                    while (sqlDataReader.Read()) {
                        KK_Identifikace row = new KK_Identifikace();
                        row.ID = int.Parse(sqlDataReader["ID"].ToString());
                        row.Cislo = sqlDataReader["Cislo"].ToString();
                        row.Identifikace = sqlDataReader["Identifikace"].ToString();
                        row.Staj = sqlDataReader["Staj"].ToString();
                        // A NULL Datum becomes null, as in ReceiveNadoje.
                        if (sqlDataReader["Datum"] == DBNull.Value) {
                            row.Datum = null;
                        } else {
                            row.Datum = DateTime.Parse(sqlDataReader["Datum"].ToString()).ToString("yyyy.MM.dd HH:mm:ss");
                        }

                        result.Add(row);
                    }
                }
                catch (Exception ex) {
                    logger.Error("ReceiveIdentifikace", ex);
                }
                finally {
                    if (sqlDataReader != null) sqlDataReader.Close();
                }

            }
            catch (Exception exc) {
                logger.Error("ReceiveIdentifikace root", exc);
            }
            finally {
                sqlConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Checks a login for the Receive methods by reading the stored Heslo of the first
        /// KK_Technik row with that UserName and comparing it in C#, so the match is ordinal and
        /// case-sensitive whatever the column's collation. It opens a second connection of its own
        /// although each caller already holds one open.
        /// </summary>
        private bool autorizaceUzivatele(string cislo, string heslo) {
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            // Open is outside the try, so a connection failure propagates; each caller runs this
            // inside its outer try, where it is logged as a root error and an empty list is
            // returned.
            sqlConnection.Open();

            // TOP 1 has no ORDER BY, so if several rows share a UserName, which one's Heslo is
            // compared is not defined.
            SqlCommand sqlCommand = new SqlCommand(@"SELECT TOP 1 [Heslo] FROM [KK_Technik] WHERE UserName = @SEARCHPAR", sqlConnection);
            sqlCommand.Parameters.AddWithValue("@SEARCHPAR", cislo);

            string ulozeneHeslo = "";
            try {
                // ExecuteScalar returns null only when no row exists; an unknown user then returns
                // false, and the finally still closes the connection.
                object obj = sqlCommand.ExecuteScalar();
                if (obj != null) {
                    ulozeneHeslo = obj.ToString();
                } else {
                    return false;
                }

            }
            catch (Exception ex) {                
                logger.Error("AutorizaceUzivatele" , ex);
                return false;
            }
            finally {
                sqlConnection.Close();
            }

            // string.Equals compares ordinally; a null heslo never matches a stored value.
            return ulozeneHeslo.Equals(heslo);
        }

        //pouze - FAST...
        private String autorizace_v2(String userName, String heslo) {
            // Resolves a login to the technik's Kod for the Send methods, letting SQL Server
            // compare UserName and Heslo, so case sensitivity follows the columns' collation. It
            // returns String.Empty when no row matches, when Kod is NULL, since DBNull prints as
            // an empty string, or when the query throws; callers test for empty rather than
            // catching. Open sits before the try, so a connection failure propagates to the
            // calling Send method.
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            sqlConnection.Open();

            SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1 Kod FROM [KK_Technik] WHERE UserName = @UserName AND [Heslo] = @Heslo", sqlConnection);
            sqlCommand.Parameters.AddWithValue("@UserName", userName);
            sqlCommand.Parameters.AddWithValue("@Heslo", heslo);

            string result = String.Empty;
            try {
                Object obj = sqlCommand.ExecuteScalar();
                if(obj != null) {
                    result = obj.ToString();
                }

            }
            catch (Exception ex) {                
                logger.Error("AutorizaceUzivatele" , ex);
            }
            finally {
                sqlConnection.Close();
            }
            return result;
        }

        //rozbor patří technikovi
        private bool autorizaceRozboru(String technikKod, int rozborId) {
            // Tells whether rozborId belongs to the technik with this Kod by looking for a
            // KK_Rozbory row holding both values; callers pass the Kod from autorizace_v2, not the
            // login name. A missing row or a query error gives false, while an Open failure
            // propagates because Open is outside the try.
            SqlConnection sqlConnection = new SqlConnection(connectionString);
            sqlConnection.Open();

            SqlCommand sqlCommand = new SqlCommand("SELECT TOP 1 ID FROM [KK_Rozbory] WHERE [ID] = @RozborID AND [TechnikKod] = @TechnikKod", sqlConnection);
            sqlCommand.Parameters.AddWithValue("@RozborID", rozborId);
            sqlCommand.Parameters.AddWithValue("@TechnikKod", technikKod);

            try {
                // ExecuteScalar returns null when no row matches; the finally closes the
                // connection after this value is taken.
                return sqlCommand.ExecuteScalar() != null;
            }
            catch (Exception ex) {
                logger.Error("AutorizaceRozboru", ex);
                return false;
            }
            finally {
                sqlConnection.Close();
            }
        }
    }
}
