/*
 * Connects a patient entry web form to the business layer by finding the form's controls on a
 * wrapped Page by ID and copying values between them and Patient objects. A hidden field holds the
 * loaded patient's identity across requests, and both the lookup and the save read it. The lookup
 * fills the form from BusinessLayer.GetPatientInformation. The save upper-cases each field and
 * passes the patient to BusinessLayer.SavePatient. Reset clears the form and the hidden identity.
 * Each public handler except Initial_Page_Load first refetches the controls through LoadControls.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using myMvcBusinessLayer;
using myMvcPatient;

namespace myMvcController
{
    /// <summary>
    /// Every control it touches belongs to the Page given to the constructor, not to this instance.
    /// </summary>
    public class Controller : System.Web.UI.Page
    {
        Page _page;
        TextBox _txtPatientID;
        TextBox _txtFirstName;
        TextBox _txtLastName;
        TextBox _txtAddressLine1;
        TextBox _txtAddressLine2;
        TextBox _txtCity;
        TextBox _txtState;
        TextBox _txtZipCode;
        TextBox _txtDateOfBirth;
        public Label _lblMessage;
        /// <summary>
        /// An empty value means no patient has been loaded or saved yet. Both the lookup and the
        /// save branch on this.
        /// </summary>
        public HiddenField _txtPatientIdentity;

        public Controller(Page page)
        {
            _page = page;
        }
        /// <summary>
        /// Only the message label and the patient ID box are looked up here, so the other handlers
        /// cannot rely on fields set by this method.
        /// </summary>
        public void Initial_Page_Load()
        {
            _lblMessage = (Label)_page.FindControl("lblMessage");
            _lblMessage.Text = "Enter Patient Information";
            _txtPatientID = (TextBox)_page.FindControl("txtPatientID");
            _txtPatientID.Focus();
        }

        public void GetPatientInformation()
        {
            LoadControls();
            bool isError = false;
            string errorMessage = null;
            BusinessLayer businessLayer;
            Patient patient;

            // Once a patient is loaded, the lookup is skipped so that a repeated call does not
            // overwrite the fields being edited.
            if (_txtPatientIdentity.Value != "") return;

            businessLayer = new BusinessLayer();
            patient = businessLayer.GetPatientInformation(_txtPatientID.Text, ref isError, ref errorMessage);

            // A found patient is recognised by an identity above zero. Otherwise the form stays
            // unchanged and only the focus moves.
            if (patient.PatientIdentity > 0)
            {
                _txtPatientIdentity.Value = patient.PatientIdentity.ToString();
                _txtFirstName.Text = patient.FirstName;
                _txtLastName.Text = patient.LastName;
                _txtAddressLine1.Text = patient.AddressLine1;
                _txtAddressLine2.Text = patient.AddressLine2;
                _txtCity.Text = patient.City;
                _txtState.Text = patient.State;
                _txtZipCode.Text = patient.ZipCode;
                // The stored date is parsed again and shown as the date part only, in the current
                // culture's short format.
                _txtDateOfBirth.Text = Convert.ToDateTime(patient.DateOfBirth).ToShortDateString();
            }
            _txtFirstName.Focus();
        }

        public  void btnSave_Click()
        {
            LoadControls();
            long patientIdentity = 0;
            string errorMessage = null;
            bool ok;
            Patient patient = new Patient();
            BusinessLayer businessLayer;

            // An empty hidden field becomes identity 0, which marks this save as a new patient.
            if (_txtPatientIdentity.Value == "")
                patient.PatientIdentity = 0;
            else
                patient.PatientIdentity = Convert.ToInt64(_txtPatientIdentity.Value);
            patient.PatientID = _txtPatientID.Text.ToUpper();
            patient.FirstName = _txtFirstName.Text.ToUpper();
            patient.LastName = _txtLastName.Text.ToUpper();
            patient.AddressLine1 = _txtAddressLine1.Text.ToUpper();
            patient.AddressLine2 = _txtAddressLine2.Text.ToUpper();
            patient.City=_txtCity.Text.ToUpper();
            patient.State=_txtState.Text.ToUpper();
            patient.ZipCode=_txtZipCode.Text.ToUpper();
            patient.DateOfBirth=_txtDateOfBirth.Text.ToUpper();

            businessLayer = new BusinessLayer();
            _lblMessage.Visible = true;

            ok = businessLayer.SavePatient(patient, ref patientIdentity, ref errorMessage);
 
            if (ok)
            {
                // This tests the identity sent in, not the returned one. For example, an empty
                // hidden field gives 0, so the message is "Patient Successfully Added", and the
                // hidden field then takes the new identity so the next save reports "Patient
                // Updated".
                if (patient.PatientIdentity == 0)
                    _lblMessage.Text = "Patient Successfully Added";
                else
                    _lblMessage.Text = "Patient Updated";
                _txtPatientIdentity.Value = patientIdentity.ToString();
            }
            else
            {
                _lblMessage.Text = errorMessage;
            }
        }

        /// <summary>
        /// Clearing the hidden identity also lets GetPatientInformation run its lookup again.
        /// </summary>
        public void btnReset_Click()
        {
            LoadControls();
            _txtPatientID.Text = "";
            _txtFirstName.Text = "";
            _txtLastName.Text = "";
            _txtAddressLine1.Text = "";
            _txtAddressLine2.Text = "";
            _txtCity.Text = "";
            _txtState.Text = "";
            _txtZipCode.Text = "";
            _txtDateOfBirth.Text = "";
            _lblMessage.Text = "";
            _txtPatientIdentity.Value = "";
            _txtPatientID.Focus();
        }
        /// <summary>
        /// The controls are fetched again from the wrapped page each time, because the handlers
        /// depend on these fields being set before use.
        /// </summary>
        void LoadControls()
        {
            _txtPatientID = (TextBox)_page.FindControl("txtPatientID");
            _txtFirstName = (TextBox)_page.FindControl("txtFirstName");
            _txtLastName = (TextBox)_page.FindControl("txtLastName");
            _txtAddressLine1 = (TextBox)_page.FindControl("txtAddressLine1");
            _txtAddressLine2 = (TextBox)_page.FindControl("txtAddressLine2");
            _txtCity = (TextBox)_page.FindControl("txtCity");
            _txtState = (TextBox)_page.FindControl("txtState");
            _txtZipCode = (TextBox)_page.FindControl("txtZipCode");
            _txtDateOfBirth = (TextBox)_page.FindControl("txtDateOfBirth");
            _lblMessage = (Label)_page.FindControl("lblMessage");
            _txtPatientIdentity = (HiddenField)_page.FindControl("txtPatientIdentity");
        }
    }
}
