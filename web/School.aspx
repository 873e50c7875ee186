<%@ Page Language="C#" AutoEventWireup="true" Inherits="School" %>
