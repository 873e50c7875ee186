<%@ Page Language="C#" AutoEventWireup="true" Inherits="ServerYB.Services.Store.GetUserStores" %>
