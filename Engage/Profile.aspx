<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/SiteMaster.Master" Inherits="Engage.Profile" %>
<asp:Content ContentPlaceHolderID="bodyHolder" runat="server">
  <h1>Guest profile</h1>
</asp:Content>
