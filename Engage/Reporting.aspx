<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/SiteMaster.Master" Inherits="Engage.Reporting" %>
<asp:Content ContentPlaceHolderID="bodyHolder" runat="server">
  <h1>Reporting</h1>
  <p>Guest data from <%: ProfileEndpoint %></p>
</asp:Content>
