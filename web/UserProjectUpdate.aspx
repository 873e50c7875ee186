<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectUpdate" %>
