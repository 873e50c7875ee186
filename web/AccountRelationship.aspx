<%@ Page Language="C#" AutoEventWireup="true" Inherits="AccountRelationship" %>
