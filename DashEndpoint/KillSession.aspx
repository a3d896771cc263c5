<%@ Page Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.KillSession" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Session closed</title></head>
<body><form id="form1" runat="server"><p>The session is closed.</p></form></body>
</html>
