<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/SiteMaster.Master" Inherits="Engage.Prompt" %>
<asp:Content ContentPlaceHolderID="bodyHolder" runat="server">
  <input type="hidden" id="promptFormKey" runat="server" />
  <h1>Prompts</h1>
  <p>Prompts from <%: Master.PromptEndpoint %></p>
</asp:Content>
