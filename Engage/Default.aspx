<%@ Page Language="C#" AutoEventWireup="true" Inherits="Engage.Default" %>
<!DOCTYPE html>
<html>
<head>
  <title><%: AppTitle %></title>
</head>
<body>
  <form id="form1" runat="server">
    <p><%: CompanyName %>: signed in as <%: Context.User.Identity.Name %></p>
    <p><a href="Search.aspx">Search</a> <a href="Profile.aspx">Profile</a> <a href="Reporting.aspx">Reporting</a></p>
    <asp:LinkButton ID="idnLogOff" runat="server" OnClick="btnLogout_Click">Sign out</asp:LinkButton>
  </form>
</body>
</html>
