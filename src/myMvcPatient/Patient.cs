/*
 * Settable data holder for one patient: a numeric identity separate from the text PatientID, name,
 * address, city, state, zip code, and date of birth kept as text.
 */
namespace myMvcPatient
{
    public class Patient
    {
        public long PatientIdentity { get; set; }
        public string PatientID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string DateOfBirth { get; set; }
    }
}
