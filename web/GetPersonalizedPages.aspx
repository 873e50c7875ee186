<%@ Page Language="C#" AutoEventWireup="true" Inherits="GetPersonalizedPages" %>
