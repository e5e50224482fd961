<%@ Page Language="C#" %>
<%@ Import Namespace="myMvcController" %>
<script runat="server">
    Controller controller;

    void Page_Load(object sender, EventArgs e)
    {
        controller = new Controller(this);
        if (!IsPostBack) controller.Initial_Page_Load();
    }

    void txtPatientID_TextChanged(object sender, EventArgs e) { controller.GetPatientInformation(); }
    void btnSave_Click(object sender, EventArgs e) { controller.btnSave_Click(); }
    void btnReset_Click(object sender, EventArgs e) { controller.btnReset_Click(); }
</script>
<!DOCTYPE html>
<html>
<head><title>Patient Registration</title></head>
<body>
<form runat="server">
    <p><asp:Label ID="lblMessage" runat="server" /></p>
    <asp:HiddenField ID="txtPatientIdentity" runat="server" />
    <table>
        <tr><td>Patient ID</td><td><asp:TextBox ID="txtPatientID" runat="server" AutoPostBack="true" OnTextChanged="txtPatientID_TextChanged" /></td></tr>
        <tr><td>First Name</td><td><asp:TextBox ID="txtFirstName" runat="server" /></td></tr>
        <tr><td>Last Name</td><td><asp:TextBox ID="txtLastName" runat="server" /></td></tr>
        <tr><td>Address Line 1</td><td><asp:TextBox ID="txtAddressLine1" runat="server" /></td></tr>
        <tr><td>Address Line 2</td><td><asp:TextBox ID="txtAddressLine2" runat="server" /></td></tr>
        <tr><td>City</td><td><asp:TextBox ID="txtCity" runat="server" /></td></tr>
        <tr><td>State</td><td><asp:TextBox ID="txtState" runat="server" /></td></tr>
        <tr><td>Zip Code</td><td><asp:TextBox ID="txtZipCode" runat="server" /></td></tr>
        <tr><td>Date Of Birth</td><td><asp:TextBox ID="txtDateOfBirth" runat="server" /></td></tr>
    </table>
    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
    <asp:Button ID="btnReset" runat="server" Text="Reset" OnClick="btnReset_Click" />
</form>
</body>
</html>
