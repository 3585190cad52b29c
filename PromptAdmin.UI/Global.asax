<%@ Application Language="C#" Inherits="PromptAdmin.UI.Global" %>
