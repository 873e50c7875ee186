<%@ Page Language="C#" AutoEventWireup="true" Inherits="FinalizeUserProjectPersonalization" %>
