<%@ Control Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.WidgetComponents.WidgetGauge" %>
<div class="widget" id="widget<%= WidgetID %>">
    <h3><%= WidgetTitle %></h3>
    <p><%= WidgetSubTitle %></p>
    <div class="data"></div>
    <script>dashLoad('widget<%= WidgetID %>', 'GetPercentage', { Provider: 'Census', TotalProjectName: 'VIEWID<%= WidgetViewID %>', TotalQueryID: '<%= WidgetSecondaryQueryID %>', SubsetProjectName: 'VIEWID<%= WidgetViewID %>', SubsetQueryID: '<%= WidgetQueryID %>' }, 'gauge');</script>
</div>
