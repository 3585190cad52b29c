<%@ Application Language="C#" Inherits="GuestProfileService.Global" %>
