<%@ Application Language="C#" Inherits="Engage.Global" %>
