<%@ Page Language="C#" AutoEventWireup="true" Inherits="DashEndpoint.DashBoard" %>
<!DOCTYPE html>
<html>
<head>
    <title>Dashboard</title>
    <link rel="stylesheet" href="dashboard.css" />
    <script src="dashboard.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <p><a href="WidgetLibrary.aspx">Widget library</a></p>
        <div class="container" style="width:<%= GetContainerWidth() %>px">
            <div class="column" id="column1"><asp:PlaceHolder ID="phColumn1" runat="server" /></div>
            <div class="column" id="column2"><asp:PlaceHolder ID="phColumn2" runat="server" /></div>
            <div class="column" id="column3"><asp:PlaceHolder ID="phColumn3" runat="server" /></div>
        </div>
    </form>
</body>
</html>
