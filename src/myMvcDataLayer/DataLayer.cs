/*
 * Wraps the SQL Server calls for patient records: checking a patient ID, reading a patient's
 * details, creating or updating a patient, and deleting every patient row. Each public method
 * opens its own connection through CreateConnection, stores it in the shared _dbConnection field,
 * runs one stored procedure or SQL text command on it, and closes it through CloseConnection
 * before returning. Because the public methods share that single field, two calls running at once
 * on the same instance would overwrite each other's connection.
 */
using System;
using System.Data.SqlClient;
using System.Data;


namespace myMvcDataLayer
{
    public class DataLayer
    {
        /// <summary>
        /// Create and open Database connection
        /// </summary>
        SqlConnection _dbConnection;
        /// <summary>
        /// Builds a new connection on every call from the "ConnectionString" app setting and opens
        /// it at once, replacing whatever connection the field held before.
        /// </summary>
        private void CreateConnection()
        {
            string strConnection = System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"];
            _dbConnection = new SqlConnection();
            _dbConnection.ConnectionString = strConnection;
            _dbConnection.Open();
        }

        /// <summary>
        /// Close Connection
        /// </summary>
       private void CloseConnection()
        {
            // Closing is the only cleanup done; the connection object stays in the field until the
            // next CreateConnection call replaces it.
            _dbConnection.Close();
        }

       /// <summary>
       /// Check for valid Patient ID
       /// </summary>
       /// <param name="patient">Patient for check</param>
       /// <param name="errorMessage">Error message</param>
       /// <param name="errorStatus">Error status</param>
       /// <returns>Valid status</returns>
       public bool ValidatePatientID(myMvcPatient.Patient patient, out bool errorStatus, out string errorMessage)
       {

           // Both out parameters must be assigned before the method returns; nothing later in the
           // method changes them from these defaults.
           errorStatus = false;
           errorMessage = "";
           CreateConnection();
           int retValue;

           // Create command
           SqlCommand cmdValidatePatientID = new SqlCommand();
           cmdValidatePatientID.CommandType = CommandType.StoredProcedure;
           cmdValidatePatientID.CommandText = "Validate_Patient_ID";
           cmdValidatePatientID.Connection = _dbConnection;

           // Set command paramenter
           cmdValidatePatientID.Parameters.Add("@PATIENT_ID", SqlDbType.VarChar, 100);
           cmdValidatePatientID.Parameters["@PATIENT_ID"].Value = patient.PatientID;

           cmdValidatePatientID.Parameters.Add("@PATIENT_NUMBER", SqlDbType.BigInt);
           // The check sends both the text ID and the numeric identity, so a new patient whose
           // identity is 0 is checked against that value too.
           cmdValidatePatientID.Parameters["@PATIENT_NUMBER"].Value = patient.PatientIdentity;

           // Execute command 
           retValue = Convert.ToInt32(cmdValidatePatientID.ExecuteScalar());

           // The scalar has already been read, so the connection can be closed before the result
           // is interpreted.
           CloseConnection();

           // A scalar of 0 means the ID is valid. For example, 0 gives true and 1 gives false. An
           // empty result set makes ExecuteScalar return null, which Convert.ToInt32 turns into 0,
           // so that case also gives true.
           if (retValue == 0)
               return true;
           else
               return false;
       }

       /// <summary>
       /// Get Patient information
       /// </summary>
       /// <param name="patientID">Patient ID</param>
       /// <param name="errorMessage">Error message</param>
       /// <param name="errorStatus">Error status</param>
       /// <returns>Patient information</returns>
       public DataTable GetPatientInformation(string patientID, out bool errorStatus, out string errorMessage)
       {
           // These defaults are what callers get back, because no path in this method changes
           // them.
           errorStatus = false;
           errorMessage = "";

           CreateConnection();

           // Create command
           SqlCommand cmdGetPatientInformation = new SqlCommand();
           cmdGetPatientInformation.CommandType = CommandType.StoredProcedure;
           cmdGetPatientInformation.CommandText = "Get_Patient_Information";
           cmdGetPatientInformation.Connection = _dbConnection;

           // Set command paramenter
           cmdGetPatientInformation.Parameters.Add("@PATIENT_ID", SqlDbType.VarChar, 100);
           cmdGetPatientInformation.Parameters["@PATIENT_ID"].Value = patientID;

           // Execute command 
           SqlDataAdapter da = new SqlDataAdapter();           
           // The adapter runs on the connection that is already open, and Fill leaves an open
           // connection open, so the explicit close below is still needed.
           da.SelectCommand = cmdGetPatientInformation;

           DataSet rds = new DataSet();
           // Fill adds one DataTable to the DataSet for each result set the procedure returns.
           da.Fill(rds);

           CloseConnection();

           // Only the first result set is returned. If the procedure returned no result set,
           // Tables[0] would throw.
           return rds.Tables[0];
       }

       /// <summary>
       /// Create new or save existing Patient
       /// </summary>
       /// <param name="patient">Patient for save</param>
       /// <param name="saveMessage">Save user message</param>
       /// <param name="patientIdentity">Created new Patient ID if save new Patient</param>
       /// <returns>Save operation status</returns>
       public bool SavePatient(myMvcPatient.Patient patient, ref long patientIdentity, ref string saveMessage)
       {
           // Any exception in the block becomes a false return, with the exception text in
           // saveMessage.
           try
           {
               saveMessage = "";
               // The ref values are reset first, so a failure partway through still leaves them as
               // "" and 0 unless the catch overwrites them.
               patientIdentity = 0;

               CreateConnection();

               // Create transaction
               SqlTransaction transaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);

               // Create and setup command 
               SqlCommand cmdSavePatient = new SqlCommand();
               cmdSavePatient.CommandType = CommandType.StoredProcedure;
               cmdSavePatient.Connection = _dbConnection;
               // The command must be enlisted in the transaction, because a command on a
               // connection with a pending local transaction cannot run without it.
               cmdSavePatient.Transaction = transaction;

               // Select name of stored procedure (depends on save new or update old)
               if (patient.PatientIdentity == 0)
                   cmdSavePatient.CommandText = "Create_Patient";
               else
                   cmdSavePatient.CommandText = "Update_Patient";

               // Create command parameters 
               cmdSavePatient.Parameters.Add("@PATIENT_ID", SqlDbType.VarChar, 100);                   
               // Both Create_Patient and Update_Patient get the same nine input parameters; only
               // the direction of @PATIENT_NUMBER differs.
               cmdSavePatient.Parameters["@PATIENT_ID"].Value = patient.PatientID;

               cmdSavePatient.Parameters.Add("@FIRST_NAME", SqlDbType.VarChar, 100);
               cmdSavePatient.Parameters["@FIRST_NAME"].Value = patient.FirstName;

               cmdSavePatient.Parameters.Add("@LAST_NAME", SqlDbType.VarChar, 100);
               cmdSavePatient.Parameters["@LAST_NAME"].Value = patient.LastName;

               cmdSavePatient.Parameters.Add("@ADDRESS_LINE1", SqlDbType.VarChar, 100);
               cmdSavePatient.Parameters["@ADDRESS_LINE1"].Value = patient.AddressLine1;

               cmdSavePatient.Parameters.Add("@ADDRESS_LINE2", SqlDbType.VarChar, 100);   
               cmdSavePatient.Parameters["@ADDRESS_LINE2"].Value = patient.AddressLine2;

               cmdSavePatient.Parameters.Add("@CITY", SqlDbType.VarChar,100);
               cmdSavePatient.Parameters["@CITY"].Value = patient.City;

               cmdSavePatient.Parameters.Add("@STATE", SqlDbType.VarChar,100);
               cmdSavePatient.Parameters["@STATE"].Value = patient.State;

               cmdSavePatient.Parameters.Add("@ZIP_CODE", SqlDbType.VarChar,100);
               cmdSavePatient.Parameters["@ZIP_CODE"].Value = patient.ZipCode;

               cmdSavePatient.Parameters.Add("@DATE_OF_BIRTH",SqlDbType.DateTime);
               cmdSavePatient.Parameters["@DATE_OF_BIRTH"].Value= patient.DateOfBirth;

               // An identity of 0 marks a new patient. The procedure then fills @PATIENT_NUMBER as
               // an output; otherwise the existing number is passed in to pick the row to update.
               if (patient.PatientIdentity == 0)
               {
                   cmdSavePatient.Parameters.Add("@PATIENT_NUMBER", SqlDbType.BigInt);
                   cmdSavePatient.Parameters["@PATIENT_NUMBER"].Direction = ParameterDirection.Output;
               }
               else
               {
                   cmdSavePatient.Parameters.Add("@PATIENT_NUMBER", SqlDbType.BigInt);
                   cmdSavePatient.Parameters["@PATIENT_NUMBER"].Value = patient.PatientIdentity;
               }

               // Execute command 
               cmdSavePatient.ExecuteNonQuery();

               // Read new Patient number or keep existing one
               if (patient.PatientIdentity == 0)
               {
                   // The output value is only available after ExecuteNonQuery. For example, if
                   // Create_Patient assigns 42, patientIdentity becomes 42 and saveMessage stays
                   // "".
                   patientIdentity = Convert.ToInt64(cmdSavePatient.Parameters["@PATIENT_NUMBER"].Value);
               }
               else
               {
                   patientIdentity = patient.PatientIdentity;
                   // Only the update path sets a message; a successful create returns an empty
                   // one.
                   saveMessage = "Patient Updated";
               }

               // Commit transaction
               transaction.Commit();

               CloseConnection();

               return true;
           }
           catch (Exception ex)
           {
               // The transaction was never committed, and closing a SqlConnection rolls back any
               // pending transaction, so a failed save leaves no partial change.
               CloseConnection();
               saveMessage = ex.Message;
               patientIdentity = 0;
               return false;
           }
       }

       /// <summary>
       /// Empty patient table (test purpose)
       /// </summary>
        public void TruncatePatientTable()
       {
           // Removes every row from PATIENTS inside a committed transaction, using DELETE rather
           // than TRUNCATE. Unlike SavePatient, it catches no exceptions.
           CreateConnection();

           string sqlStr;

           // Create transaction
           SqlTransaction transaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);

           // Create and setup command 
           SqlCommand cmdDeletePatientTable = new SqlCommand();

           sqlStr = "DELETE FROM PATIENTS";
           cmdDeletePatientTable.CommandType = CommandType.Text;
           cmdDeletePatientTable.Connection = _dbConnection;
           cmdDeletePatientTable.Transaction = transaction;

           cmdDeletePatientTable.CommandText = sqlStr;

           // Execute command 
           cmdDeletePatientTable.ExecuteNonQuery();
           // Commit transaction
           transaction.Commit();

           CloseConnection();
       }
    }
}
