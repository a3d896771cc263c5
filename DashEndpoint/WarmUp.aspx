<%@ Page Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.WarmUp" %>
