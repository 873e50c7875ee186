<%@ Application Language="C#" Inherits="ServerYB.Global" %>
