<%@ Application Language="C#" Inherits="PromptService.Global" %>
