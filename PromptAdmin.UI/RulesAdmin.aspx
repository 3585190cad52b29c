<%@ Page Language="C#" AutoEventWireup="true" Inherits="PromptAdmin.UI.RulesAdmin" %>
<!DOCTYPE html>
<html>
<head>
  <title>Prompt rules administration</title>
  <script>
    var promptEndpoint = '<%= PromptEndpoint %>';
    var ssoEndpoint = '<%= SSOEndpoint %>';
  </script>
</head>
<body>
  <form runat="server">
    <h1>Prompt rules</h1>
    <p>Prompt service: <%= PromptEndpoint %></p>
    <p>Sign-in service: <%= SSOEndpoint %></p>
    <a id="idnLogOff" runat="server" href="Login.aspx">Log off</a>
  </form>
</body>
</html>
