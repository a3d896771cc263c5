<%@ WebService Language="C#" Class="DashEndpoint.MqCenSession" %>
