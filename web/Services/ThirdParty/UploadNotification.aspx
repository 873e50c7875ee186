<%@ Page Language="C#" AutoEventWireup="true" Inherits="ServerYB.Services.ThirdParty.UploadNotification" %>
