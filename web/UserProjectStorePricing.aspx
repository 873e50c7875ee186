<%@ Page Language="C#" AutoEventWireup="true" Inherits="UserProjectStorePricing" %>
