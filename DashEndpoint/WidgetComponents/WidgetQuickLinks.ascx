<%@ Control Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.WidgetComponents.WidgetQuickLinks" %>
<div class="widget" id="widget<%= WidgetID %>">
    <h3><%= WidgetTitle %></h3>
    <p><%= WidgetSubTitle %></p>
    <a href="viewredirect.aspx?ViewID=<%= WidgetViewID %>&amp;QueryID=<%= WidgetQueryID %>"><%= WidgetSubTitle %></a>
</div>
