<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectChanges" %>
