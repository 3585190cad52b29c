<%@ Page Language="C#" AutoEventWireup="true" Inherits="PromptAdmin.UI.Identity" %>
<!DOCTYPE html>
<html>
<head><title>Identity</title></head>
<body>
  <form id="form1" runat="server">
    <p>Prompt administration</p>
  </form>
</body>
</html>
