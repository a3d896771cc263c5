<%@ Control Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.WidgetComponents.WidgetPie" %>
<div class="widget" id="widget<%= WidgetID %>">
    <h3><%= WidgetTitle %></h3>
    <p><%= WidgetSubTitle %></p>
    <div class="data"></div>
    <script>dashLoad('widget<%= WidgetID %>', 'GetCountGroupBy', { Provider: 'Census', ProjectName: 'VIEWID<%= WidgetViewID %>', QueryID: '<%= WidgetQueryID %>', GroupByFieldID: '<%= WidgetFieldID %>' }, 'pie');</script>
</div>
