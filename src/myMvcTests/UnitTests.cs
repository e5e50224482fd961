/*
 * Exercises a patient-entry page controller, its validation rules and its data layer against a
 * live patient table, without a running web server. A fixture-level setup empties the table once
 * and stores one known patient. The duplicate, lookup, update and rule tests depend on that record
 * existing under its Patient ID. Page tests build an in-memory Page holding the form from
 * GenerateHtmlForm and wrap it in a Controller. They then fill the form controls, call one
 * controller action and check the controls afterwards. The control fields are shared across tests
 * and replaced by every GenerateHtmlForm call, so they refer only to the most recently built page.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Gallio.Framework;
using MbUnit.Framework;
using myMvcBusinessLayer;
using myMvcController;
using myMvcDataLayer;
using myMvcPatient;

namespace myMvcUnitTests
{
    /// <summary>
    /// A text box whose Focus does nothing, so any focus request made on the form's text boxes
    /// during a test leaves the page untouched.
    /// </summary>
    public class CustomTextBox : TextBox
    {
        public override void Focus() { }
    }

    [Description("Demonstrate the rich test logging features.")]
    [TestFixture]
    public class UnitTests
    {
        /// <summary>
        /// Handles to the controls of the last form GenerateHtmlForm built. A test must build its
        /// form before using them. Reading the controls back through FindControl returns these same
        /// instances.
        /// </summary>
        private TextBox _txtPatientID;
        private TextBox _txtFirstName;
        private TextBox _txtLastName;
        private TextBox _txtAddressLine1;
        private TextBox _txtAddressLine2;
        private TextBox _txtCity;
        private TextBox _txtState;
        private TextBox _txtZipCode;
        private TextBox _txtDateOfBirth;
        /// <summary>
        /// A hidden field for the patient's database identity. Tests set it empty for a patient not
        /// yet stored and read it back after a save.
        /// </summary>
        private HiddenField _txtPatientIdentity;
        private Label _lblMessage;

        /// <summary>
        /// Runs once before the fixture's tests. Emptying the table first keeps rows from earlier
        /// runs from clashing with the Patient IDs the tests use. The one stored patient then backs
        /// the duplicate, lookup, update and rule tests.
        /// </summary>
        [FixtureSetUp]
        public void SetupApplication()
        {
            TestLog.WriteLine("Setup Application Started");

            // clear the patient table
            long lngPatientIdentity = 0;
            // Both ref arguments must be definitely assigned before the call. The identity and
            // error text it hands back are not used here.
            string strErrorDesc = null;

            DataLayer myDataLayer = new DataLayer();
            myDataLayer.TruncatePatientTable();

            // preload a patient
            Patient myPatient = new Patient
            {
                PatientIdentity = 0,
                PatientID = "U2SINGER",
                LastName = "HEWSON",
                FirstName = "PAUL",
                DateOfBirth = "05/10/1960",
                AddressLine1 = "U2 WORLD SERVICE",
                AddressLine2 = "PO BOX 1810",
                City = "DUBLIN",
                State = "IRELAND",
                ZipCode = "U2ONE"
            };

            myDataLayer.SavePatient(myPatient, ref lngPatientIdentity, ref strErrorDesc);

            TestLog.WriteLine("Setup Application Completed");
        }


        // build up a dummy html form
        private HtmlForm GenerateHtmlForm()
        {
            // The tests locate every control by these IDs, so an ID changed here must also change
            // in each FindControl call.
            HtmlForm myHtmlForm = new HtmlForm {ID = "myTest"};

            // Text boxes use CustomTextBox so focus requests are ignored. The identity field and
            // message label are stock controls. Each call replaces every field with new instances.
            _txtAddressLine1 = new CustomTextBox {ID = "txtAddressLine1"};
            _txtAddressLine2 = new CustomTextBox {ID = "txtAddressLine2"};
            _txtCity = new CustomTextBox {ID = "txtCity"};
            _txtDateOfBirth = new CustomTextBox {ID = "txtDateOfBirth"};
            _txtFirstName = new CustomTextBox {ID = "txtFirstName"};
            _txtLastName = new CustomTextBox {ID = "txtLastName"};
            _txtPatientID = new CustomTextBox {ID = "txtPatientID"};
            _txtPatientIdentity = new HiddenField {ID = "txtPatientIdentity"};
            _txtState = new CustomTextBox {ID = "txtState"};
            _txtZipCode = new CustomTextBox {ID = "txtZipCode"};
            _lblMessage = new Label {ID = "lblMessage"};

            // The controls sit inside the form, which the caller adds to a Page. HtmlForm is not a
            // naming container, so Page.FindControl still matches the plain IDs.
            myHtmlForm.Controls.Add(_txtAddressLine1);
            myHtmlForm.Controls.Add(_txtAddressLine2);
            myHtmlForm.Controls.Add(_txtCity);
            myHtmlForm.Controls.Add(_txtState);
            myHtmlForm.Controls.Add(_txtZipCode);
            myHtmlForm.Controls.Add(_txtDateOfBirth);
            myHtmlForm.Controls.Add(_txtFirstName);
            myHtmlForm.Controls.Add(_txtLastName);
            myHtmlForm.Controls.Add(_txtPatientID);
            myHtmlForm.Controls.Add(_txtPatientIdentity);
            myHtmlForm.Controls.Add(_lblMessage);

            return myHtmlForm;
        }


        /// <summary>
        /// Expects the first-load action to set the prompt message with no form input at all.
        /// </summary>
        [Test]
        public void Test_Initial_Page_Load_Message()
        {
            //	arrange
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            //	act
            myController.Initial_Page_Load();

            //  assert
            _lblMessage = (Label)myPage.FindControl("lblMessage");
            Assert.AreEqual(_lblMessage.Text, "Enter Patient Information");
        }

        /// <summary>
        /// Expects a save of a fully filled form with an empty identity to add a patient and to put
        /// its new database identity in the hidden field.
        /// </summary>
        [Test]
        public void Create_A_Patient()
        {
            //	arrange
            long lngUserPatientIdentity;
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            // FindControl returns the instances GenerateHtmlForm already stored in the fields, so
            // these reassignments leave the fields pointing at the same controls.
            _lblMessage = (Label) myPage.FindControl("lblMessage");
            _lblMessage.Text = "";

            _txtPatientIdentity = (HiddenField)myPage.FindControl("txtPatientIdentity");
            _txtPatientID = (TextBox)myPage.FindControl("txtPatientID");
            _txtLastName = (TextBox)myPage.FindControl("txtLastName");
            _txtFirstName = (TextBox)myPage.FindControl("txtFirstName");
            _txtDateOfBirth = (TextBox)myPage.FindControl("txtDateOfBirth");
            _txtAddressLine1 = (TextBox)myPage.FindControl("txtAddressLine1");
            _txtAddressLine2 = (TextBox)myPage.FindControl("txtAddressLine2");
            _txtCity = (TextBox)myPage.FindControl("txtCity");
            _txtState = (TextBox)myPage.FindControl("txtState");
            _txtZipCode = (TextBox)myPage.FindControl("txtZipCode");

            // The identity is empty, as for a patient never stored. The Patient ID differs from
            // the preloaded one, so the duplicate rule should not apply.
            _txtPatientIdentity.Value = "";
            _txtPatientID.Text = "MSCEO";
            _txtLastName.Text = "Gates III";
            _txtFirstName.Text = "William Henry";
            _txtDateOfBirth.Text = "10/28/1955";
            _txtAddressLine1.Text = "Microsoft Corporation";
            _txtAddressLine2.Text = "One Microsoft Way";
            _txtCity.Text = "Redmond";
            _txtState.Text = "WA";
            _txtZipCode.Text = "98052-7329";

            //	act
            myController.btnSave_Click();

            //  assert
            _lblMessage = (Label)myPage.FindControl("lblMessage");
            _txtPatientIdentity = (HiddenField) myPage.FindControl("txtPatientIdentity");
            // Convert.ToInt64 throws FormatException if the field is empty or holds text, failing
            // the test before the asserts run.
            lngUserPatientIdentity = Convert.ToInt64(_txtPatientIdentity.Value);
            TestLog.WriteLine("sql server identity value = " + lngUserPatientIdentity.ToString());

            Assert.AreEqual("Patient Successfully Added", _lblMessage.Text);
            // MbUnit's GreaterThan passes when the first argument exceeds the second, so any
            // positive identity is accepted.
            Assert.GreaterThan(lngUserPatientIdentity, 0);
        }


        /// <summary>
        /// Expects a save under identity -1 with the preloaded patient's Patient ID not to be
        /// reported as added. Only the success text is ruled out, not any specific error.
        /// </summary>
        [Test]
        public void Test_A_Duplicate_Patient()
        {
            //	arrange
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            _lblMessage = (Label)myPage.FindControl("lblMessage");
            _lblMessage.Text = "";

            _txtPatientIdentity = (HiddenField)myPage.FindControl("txtPatientIdentity");
            _txtPatientID = (TextBox)myPage.FindControl("txtPatientID");
            _txtLastName = (TextBox)myPage.FindControl("txtLastName");
            _txtFirstName = (TextBox)myPage.FindControl("txtFirstName");
            _txtDateOfBirth = (TextBox)myPage.FindControl("txtDateOfBirth");
            _txtAddressLine1 = (TextBox)myPage.FindControl("txtAddressLine1");
            _txtAddressLine2 = (TextBox)myPage.FindControl("txtAddressLine2");
            _txtCity = (TextBox)myPage.FindControl("txtCity");
            _txtState = (TextBox)myPage.FindControl("txtState");
            _txtZipCode = (TextBox)myPage.FindControl("txtZipCode");

            _txtPatientIdentity.Value = "-1";
            _txtPatientID.Text = "U2SINGER";
            _txtLastName.Text = "Gates III";
            _txtFirstName.Text = "William Henry";
            _txtDateOfBirth.Text = "10/28/1955";
            _txtAddressLine1.Text = "Microsoft Corporation";
            _txtAddressLine2.Text = "One Microsoft Way";
            _txtCity.Text = "Redmond";
            _txtState.Text = "WA";
            _txtZipCode.Text = "98052-7329";

            //	act
            myController.btnSave_Click();

            //  assert
            Assert.AreNotEqual("Patient Successfully Added", _lblMessage.Text);
        }


        /// <summary>
        /// Expects a save that fills in only the Patient ID and names not to be reported as added.
        /// </summary>
        [Test]
        public void Save_A_Patient_With_Missing_Information()
        {
            //	arrange
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            _lblMessage = (Label)myPage.FindControl("lblMessage");
            _lblMessage.Text = "";

            _txtPatientIdentity = (HiddenField)myPage.FindControl("txtPatientIdentity");
            _txtPatientID = (TextBox)myPage.FindControl("txtPatientID");
            _txtLastName = (TextBox)myPage.FindControl("txtLastName");
            _txtFirstName = (TextBox)myPage.FindControl("txtFirstName");
            _txtDateOfBirth = (TextBox)myPage.FindControl("txtDateOfBirth");
            _txtAddressLine1 = (TextBox)myPage.FindControl("txtAddressLine1");
            _txtAddressLine2 = (TextBox)myPage.FindControl("txtAddressLine2");
            _txtCity = (TextBox)myPage.FindControl("txtCity");
            _txtState = (TextBox)myPage.FindControl("txtState");
            _txtZipCode = (TextBox)myPage.FindControl("txtZipCode");

            _txtPatientIdentity.Value = "";
            // This Patient ID is used by no other save, so a refusal here cannot come from the
            // duplicate-ID rule.
            _txtPatientID.Text = "MSCEO2";
            _txtLastName.Text = "Gates III";
            _txtFirstName.Text = "William Henry";
            _txtDateOfBirth.Text = "";
            _txtAddressLine1.Text = "";
            _txtAddressLine2.Text = "";
            _txtCity.Text = "";
            _txtState.Text = "";
            _txtZipCode.Text = "";

            //	act
            myController.btnSave_Click();

            //  assert
            Assert.AreNotEqual("Patient Successfully Added", _lblMessage.Text);
        }


        /// <summary>
        /// Takes the preloaded patient through a lookup by Patient ID, a refused save, an accepted
        /// save and a second lookup. It leaves that patient renamed in the table for the rest of
        /// the fixture run.
        /// </summary>
        [Test]
        public void Update_A_Patient()
        {
            //	arrange
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            _lblMessage = (Label)myPage.FindControl("lblMessage");
            _txtPatientIdentity = (HiddenField)myPage.FindControl("txtPatientIdentity");
            _txtPatientID = (TextBox)myPage.FindControl("txtPatientID");
            _txtLastName = (TextBox)myPage.FindControl("txtLastName");
            _txtFirstName = (TextBox)myPage.FindControl("txtFirstName");

            // The identity is cleared so the lookup has only the Patient ID to go on.
            _lblMessage.Text = "";
            _txtPatientIdentity.Value = "";
            _txtPatientID.Text = "U2SINGER";

            //	act
            myController.GetPatientInformation();

            //  assert
            Assert.AreEqual("HEWSON", _txtLastName.Text);

            // save with the last name left empty: refused, and the patient stays the one looked up
            _txtLastName.Text = "";

            //	act
            myController.btnSave_Click();

            //  assert
            Assert.AreNotEqual("Patient Updated", _lblMessage.Text);

            // change last name and first name
            _txtLastName.Text = "Vox";
            // Nothing in this test sets the hidden identity between the lookup and this save. The
            // expected update message therefore depends on what the lookup left on the form.
            _txtFirstName.Text = "Bono";

            //	act
            myController.btnSave_Click();

            //  assert
            Assert.AreEqual("Patient Updated", _lblMessage.Text);

            // reget the patient info
            _lblMessage.Text = "";
            // The names were entered in mixed case, and the assert below expects the last name
            // back in upper case.
            _txtPatientIdentity.Value = "";
            _txtPatientID.Text = "U2SINGER";

            //	act
            myController.GetPatientInformation();

            //  assert
            Assert.AreEqual("VOX", _txtLastName.Text);
        }

        /// <summary>
        /// Expects the reset action to empty the hidden identity and every text box. The message
        /// label is not checked.
        /// </summary>
        [Test]
        public void Clear_The_Page()
        {
            //	arrange
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            _txtPatientIdentity = (HiddenField)myPage.FindControl("txtPatientIdentity");
            _txtPatientID = (TextBox)myPage.FindControl("txtPatientID");
            _txtLastName = (TextBox)myPage.FindControl("txtLastName");
            _txtFirstName = (TextBox)myPage.FindControl("txtFirstName");
            _txtDateOfBirth = (TextBox)myPage.FindControl("txtDateOfBirth");
            _txtAddressLine1 = (TextBox)myPage.FindControl("txtAddressLine1");
            _txtAddressLine2 = (TextBox)myPage.FindControl("txtAddressLine2");
            _txtCity = (TextBox)myPage.FindControl("txtCity");
            _txtState = (TextBox)myPage.FindControl("txtState");
            _txtZipCode = (TextBox)myPage.FindControl("txtZipCode");
            // Nothing is saved here, so identity 1000 and the reused Patient ID need not match any
            // stored row.
            _txtPatientIdentity.Value = "1000";
            _txtPatientID.Text = "MSCEO";
            _txtLastName.Text = "Gates III";
            _txtFirstName.Text = "William Henry";
            _txtDateOfBirth.Text = "10/28/1955";
            _txtAddressLine1.Text = "Microsoft Corporation";
            _txtAddressLine2.Text = "One Microsoft Way";
            _txtCity.Text = "Redmond";
            _txtState.Text = "WA";
            _txtZipCode.Text = "98052-7329";

            //	act
            myController.btnReset_Click();

            //  assert
            Assert.AreEqual("", _txtPatientIdentity.Value);
            Assert.AreEqual("", _txtPatientID.Text);
            Assert.AreEqual("", _txtLastName.Text);
            Assert.AreEqual("", _txtFirstName.Text);
            Assert.AreEqual("", _txtDateOfBirth.Text);
            Assert.AreEqual("", _txtAddressLine1.Text);
            Assert.AreEqual("", _txtAddressLine2.Text);
            Assert.AreEqual("", _txtCity.Text);
            Assert.AreEqual("", _txtState.Text);
            Assert.AreEqual("", _txtZipCode.Text);
        }

        // a patient that passes every rule
        private Patient GenerateValidPatient()
        {
            // A new instance on every call, so a field changed for one rule check cannot leak into
            // the next. Identity 0 and an unused Patient ID keep the duplicate rule from firing.
            return new Patient
            {
                PatientIdentity = 0,
                PatientID = "RULES",
                LastName = "LOVELACE",
                FirstName = "ADA",
                DateOfBirth = "12/10/1815",
                AddressLine1 = "12 ST JAMES SQUARE",
                AddressLine2 = "",
                City = "LONDON",
                State = "LN",
                ZipCode = "12345"
            };
        }

        /// <summary>
        /// Calls the validator directly, breaking one field at a time, and checks both the false
        /// result and the rule's text. Assert.Contains only needs that text somewhere in the
        /// message, so other messages may sit alongside it.
        /// </summary>
        [Test]
        public void Validate_A_Patient_Against_Each_Rule()
        {
            //	arrange
            BusinessLayer myBusinessLayer = new BusinessLayer();
            string strMessage;
            Patient myPatient;

            //	act, assert: a required field left empty
            myPatient = GenerateValidPatient();
            myPatient.FirstName = "";
            Assert.AreEqual(false, myBusinessLayer.ValidatePatient(myPatient, out strMessage));
            Assert.Contains(strMessage, "First Name is required.");

            //	act, assert: a date of birth that is not a date
            myPatient = GenerateValidPatient();
            // 31 is no month, so this value is invalid whichever of its first two fields is read
            // as the month.
            myPatient.DateOfBirth = "31/31/1955";
            Assert.AreEqual(false, myBusinessLayer.ValidatePatient(myPatient, out strMessage));
            Assert.Contains(strMessage, "Date Of Birth is invalid.");

            //	act, assert: a zip code of neither 5 nor 10 characters
            myPatient = GenerateValidPatient();
            // Four characters, which fits neither the 5-character nor the 10-character form the
            // message names.
            myPatient.ZipCode = "1234";
            Assert.AreEqual(false, myBusinessLayer.ValidatePatient(myPatient, out strMessage));
            Assert.Contains(strMessage, "Zip Code is invalid. Must be in 99999 or 99999-9999 format.");

            //	act, assert: the preloaded patient's Patient ID under another identity
            myPatient = GenerateValidPatient();
            // Another identity paired with the preloaded Patient ID. This case relies on the row
            // stored by SetupApplication.
            myPatient.PatientIdentity = -1;
            myPatient.PatientID = "U2SINGER";
            Assert.AreEqual(false, myBusinessLayer.ValidatePatient(myPatient, out strMessage));
            Assert.Contains(strMessage, "Patient ID already exists for another patient.");

            //	act, assert: a valid patient
            Assert.AreEqual(true, myBusinessLayer.ValidatePatient(GenerateValidPatient(), out strMessage));
            // A passing patient is expected to produce an empty message, not null.
            Assert.AreEqual("", strMessage);
        }

        /// <summary>
        /// Expects a lookup of a Patient ID that is not stored to leave the identity and the shown
        /// fields empty.
        /// </summary>
        [Test]
        public void Get_An_Unknown_Patient()
        {
            //	arrange
            Page myPage = new Page();
            myPage.Controls.Add(GenerateHtmlForm());
            Controller myController = new Controller(myPage);

            // No FindControl is needed: GenerateHtmlForm just set the fields to this page's
            // controls.
            _txtPatientIdentity.Value = "";
            _txtPatientID.Text = "NOBODY";

            //	act
            myController.GetPatientInformation();

            //  assert
            Assert.AreEqual("", _txtPatientIdentity.Value);
            Assert.AreEqual("", _txtLastName.Text);
            Assert.AreEqual("", _txtFirstName.Text);
            Assert.AreEqual("", _txtDateOfBirth.Text);
        }

        /// <summary>
        /// Calls the data layer directly, skipping validation, to check that a date of birth that
        /// cannot be parsed makes the save fail and store no row.
        /// </summary>
        [Test]
        public void Save_A_Patient_With_A_Date_Of_Birth_That_Is_Not_A_Date()
        {
            //	arrange
            long lngPatientIdentity = 0;
            // Ref arguments need initial values. Starting the identity at 0 lets the assert below
            // see that the failed save left it unchanged.
            string strErrorDesc = null;
            bool blnError;
            DataLayer myDataLayer = new DataLayer();
            Patient myPatient = GenerateValidPatient();
            myPatient.PatientID = "NODATE";
            myPatient.DateOfBirth = "not a date";

            //	act
            bool blnSaved = myDataLayer.SavePatient(myPatient, ref lngPatientIdentity, ref strErrorDesc);

            //  assert
            Assert.AreEqual(false, blnSaved);
            Assert.AreEqual(0L, lngPatientIdentity);
            Assert.AreNotEqual("", strErrorDesc);
            // strErrorDesc is reused as the lookup's out argument, overwriting the save's error
            // text after it was checked. Zero rows means nothing was stored under this Patient ID.
            Assert.AreEqual(0, myDataLayer.GetPatientInformation("NODATE", out blnError, out strErrorDesc).Rows.Count);
        }
    }
}
