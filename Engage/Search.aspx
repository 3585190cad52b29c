<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/SiteMaster.Master" Inherits="Engage.Search" %>
<asp:Content ContentPlaceHolderID="bodyHolder" runat="server">
  <input type="hidden" id="promptFormKey" runat="server" />
  <h1>Guest search</h1>
  <p>Prompts from <%: Master.PromptEndpoint %></p>
</asp:Content>
