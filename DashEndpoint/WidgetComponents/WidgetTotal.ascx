<%@ Control Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.WidgetComponents.WidgetTotal" %>
<div class="widget" id="widget<%= WidgetID %>">
    <h3><%= WidgetTitle %></h3>
    <p><%= WidgetSubTitle %></p>
    <div class="data"></div>
    <script>dashLoad('widget<%= WidgetID %>', 'GetCount', { Provider: 'Census', ProjectName: 'VIEWID<%= WidgetViewID %>', QueryID: '<%= WidgetQueryID %>' }, 'total');</script>
</div>
