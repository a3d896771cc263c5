<%@ Page Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.viewredirect" %>
