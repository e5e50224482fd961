/*
 * Validates patient records and passes saving, patient-ID checks and lookups to a new DataLayer
 * created for each call. SavePatient runs ValidatePatient first and reaches the data layer only
 * when every check passes, handing back the collected validation text otherwise. ValidatePatient
 * gathers all failures into one message joined by HTML line breaks instead of stopping at the
 * first one. GetPatientInformation copies the first returned row onto a Patient, or returns a
 * newly constructed Patient with nothing copied from the table when no row comes back.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;

using myMvcPatient;
using myMvcDataLayer;

namespace myMvcBusinessLayer
{
    public class BusinessLayer
    {
        public bool SavePatient(Patient patient, ref long patientIdentity, ref string validationMessage)
        {
            // Reset first so a save rejected by validation reports an identity of 0.
            patientIdentity = 0;

            // On failure validationMessage holds the accumulated text and the data layer is never
            // called.
            if (!ValidatePatient(patient, out validationMessage))
            {
                return false;
            }

            DataLayer dl = new DataLayer();
            return dl.SavePatient(patient, ref patientIdentity, ref validationMessage);
        }

        public bool ValidatePatientID(Patient patient, out bool errorStatus, out string errorMessage)
        {
            DataLayer dl = new DataLayer();
            return dl.ValidatePatientID(patient, out errorStatus, out errorMessage);
        }

        public Patient GetPatientInformation(string patientID, ref bool errorStatus, ref string errorMessage)
        {
            DataLayer dl = new DataLayer();
            DataTable dt = dl.GetPatientInformation(patientID, out errorStatus, out errorMessage);

            Patient p = new Patient();
            // Only the first row is read; any further rows are ignored.
            if (dt.Rows.Count > 0)
            {
                p.PatientIdentity = Convert.ToInt64(dt.Rows[0]["PATIENT_NUMBER"]);
                p.PatientID = dt.Rows[0]["PATIENT_ID"].ToString();
                p.FirstName = dt.Rows[0]["FIRST_NAME"].ToString();
                p.LastName = dt.Rows[0]["LAST_NAME"].ToString();
                p.AddressLine1 = dt.Rows[0]["ADDRESS_LINE1"].ToString();
                p.AddressLine2 = dt.Rows[0]["ADDRESS_LINE2"].ToString();
                p.City = dt.Rows[0]["CITY"].ToString();
                p.State = dt.Rows[0]["STATE"].ToString();
                p.ZipCode = dt.Rows[0]["ZIP_CODE"].ToString();
                // The birth date stays a string, taken from the column's ToString form.
                p.DateOfBirth = dt.Rows[0]["DATE_OF_BIRTH"].ToString();
            }

            return p;
        }

        public bool ValidatePatient(Patient patient, out string errorMessage)
        {
            bool allOk = true;
            bool patientIDerror;
            StringBuilder sb = new StringBuilder();
            DateTime dateOfBirth;

            // Each field must be non-null here; an empty string adds its message and marks the
            // patient invalid.
            if (patient.PatientID.Length == 0)
            {
                sb.Append("Patient ID is required.<br>");
                allOk = false;
            }
            if (patient.FirstName.Length == 0)
            {
                sb.Append("First Name is required.<br>");
                allOk = false;
            }
            if (patient.LastName.Length == 0)
            {
                sb.Append("Last Name is required.<br>");
                allOk = false;
            }
            if (patient.AddressLine1.Length == 0)
            {
                sb.Append("Address Line 1 is required.<br>");
                allOk = false;
            }
            if (patient.City.Length == 0)
            {
                sb.Append("City is required.<br>");
                allOk = false;
            }
            if (patient.State.Length == 0)
            {
                sb.Append("State is required.<br>");
                allOk = false;
            }
            if (patient.ZipCode.Length == 0)
            {
                sb.Append("Zip Code is required.<br>");
                allOk = false;
            }
            if (patient.DateOfBirth.Length == 0)
            {
                sb.Append("Date Of Birth is required.<br>");
                allOk = false;
            }

            // An empty date fails this too, so it yields both the required and the invalid
            // message.
            if (!DateTime.TryParse(patient.DateOfBirth, out dateOfBirth))
            {
                sb.Append("Date Of Birth is invalid.<br>");
                allOk = false;
            }

            // Only the length is checked: "12345" (5) or "12345-6789" (10) pass, so an empty zip
            // adds two messages.
            if (!(patient.ZipCode.Length == 5 || patient.ZipCode.Length == 10))
            {
                sb.Append("Zip Code is invalid. Must be in 99999 or 99999-9999 format.<br>");
                allOk = false;
            }

            // The message returned by the ID check is replaced below by the collected text.
            if (!ValidatePatientID(patient, out patientIDerror, out errorMessage))
            {
                sb.Append("Patient ID already exists for another patient.<br>");
                allOk = false;
            }

            errorMessage = sb.ToString();
            return allOk;
        }
    }
}
